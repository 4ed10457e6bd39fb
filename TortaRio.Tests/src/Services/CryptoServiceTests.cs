/*
 * The portable cipher as the app reads it. ToolValue was encrypted by AxKeyEncryptor under Mono
 * (MainForm's CryptoHelper.Encrypt), so reading it here checks that the tool and the app, on two
 * runtimes, share one key and one format.
 */
using TortaRio.Services;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class CryptoServiceTests
{
    private const string ToolValue = "J3LRNnYx2eFJWJhYRQZB3RCU+YGctsK2LDAun0gQLFXkzIh3v1wIQsE+UcCn18h9";

    [Fact]
    public void ValueEncryptedByTheTool_DecryptsInTheApp()
    {
        CryptoService.DecryptIfEnabled(ToolValue, true).Should().Be("sk-tool-secret-42");
        CryptoService.PortableDecrypt(CryptoService.PortableEncrypt("설정 {\"a\":1}")).Should().Be("설정 {\"a\":1}");
    }

    [Fact]
    public void ChangedCiphertext_ReportsFailure()
    {
        var changed = ToolValue[..^1] + "A";

        CryptoService.Decrypt(changed).Success.Should().BeFalse();
        CryptoService.PortableDecrypt(changed).Should().BeEmpty();
        CryptoService.Decrypt("not base64!").Success.Should().BeFalse();
    }

    [Fact]
    public void IfEnabled_WithEncryptionOff_PassesTextThrough()
    {
        CryptoService.EncryptIfEnabled("plain-key", false).Should().Be("plain-key");
        CryptoService.DecryptIfEnabled("plain-key", false).Should().Be("plain-key");
    }
}
