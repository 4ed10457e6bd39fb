/*
 * Saves a conversation through ChatStorageService and loads it back by Id: the .axchat file holds
 * no plain text, and the messages, their tokens and images come back, while the meta list leaves
 * the messages out.
 */
using System.IO;
using System.Text;
using TortaRio.Models;
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public sealed class ChatStorageServiceTests
{
    [Fact]
    public void SaveThenLoad_ReturnsMessagesFromEncryptedFile()
    {
        var storage = new ChatStorageService();
        var conv = new ChatConversation { Title = "저장 테스트", Tab = "Code" };
        conv.Messages.Add(new ChatMessage { Role = "user", Content = "첫 질문입니다" });
        conv.Messages.Add(new ChatMessage
        {
            Role = "assistant", Content = "답변", PromptTokens = 12,
            Images = new() { new ImageAttachment { Base64 = "AAAA", FileName = "a.png" } },
        });
        try
        {
            storage.Save(conv);
            var file = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "TortaRio", "conversations"), conv.Id + ".axchat").Single();
            Encoding.UTF8.GetString(File.ReadAllBytes(file)).Should().NotContain("첫 질문입니다");

            var loaded = new ChatStorageService().Load(conv.Id);

            loaded!.Title.Should().Be("저장 테스트");
            loaded.Preview.Should().Be("첫 질문입니다");
            loaded.Messages.Select(m => (m.Role, m.Content)).Should().Equal(("user", "첫 질문입니다"), ("assistant", "답변"));
            loaded.Messages[1].PromptTokens.Should().Be(12);
            loaded.Messages[1].Images!.Single().FileName.Should().Be("a.png");
            new ChatStorageService().LoadAllMeta().Should().Contain(c => c.Id == conv.Id && c.Messages.Count == 0);
        }
        finally
        {
            storage.Delete(conv.Id);
        }
    }
}
