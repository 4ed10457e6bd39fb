/*
 * Checks that reading a day's audit file keeps the valid lines around a malformed one. The test
 * writes its own file for a fixed past date under the audit folder and deletes it afterwards.
 */
using TortaRio.Services;
using FluentAssertions;
using System.IO;
using System.Text;
using Xunit;

namespace TortaRio.Tests.Services;

public class AuditLogServiceTests
{
    [Fact]
    public void LoadDate_SkipsMalformedLineAndKeepsLaterEntries()
    {
        var date = new DateTime(2001, 2, 3);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TortaRio", "audit");
        var file = Path.Combine(dir, $"{date:yyyy-MM-dd}.json");
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, "{\"ToolName\":\"first\"}\n{\"ToolName\":\n{\"ToolName\":\"last\"}\n", Encoding.UTF8);
        try
        {
            var entries = AuditLogService.LoadDate(date);

            entries.Select(e => e.ToolName).Should().Equal("first", "last");
        }
        finally
        {
            File.Delete(file);
        }
    }
}
