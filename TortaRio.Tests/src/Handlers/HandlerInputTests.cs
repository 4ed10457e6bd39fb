/*
 * Launcher queries whose input a handler once read wrongly: a chained power, a 17-digit or a
 * fractional number, a date typed with slashes, a file path with a space, a log with a base, a
 * negative root; and a JSON skill asked two different queries within its cache time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FluentAssertions;
using TortaRio.Handlers;
using Xunit;

namespace TortaRio.Tests.Handlers;

[Collection("SettingsStorageTests")]
public class HandlerInputTests
{
    private static readonly Launcher L = Launcher.Instance;

    [Fact]
    public async Task Calculator_takes_a_chained_power_from_the_right()
    {
        (await L.Ask("= 2^3^2")).Should().Contain(i => i.Title == "512");
    }

    [Fact]
    public async Task Num_reads_a_17_digit_number_and_converts_only_whole_numbers_to_other_bases()
    {
        (await L.Ask("num 12345678901234567")).Should().Contain(i => i.Title.Contains("경 이천삼백사십오조"));
        (await L.Ask("num 1.5")).Should().NotContain(i => i.Title.StartsWith("16진수"));
    }

    [Fact]
    public async Task Leave_records_a_date_typed_with_slashes_under_its_dashed_form()
    {
        (await L.Ask("leave use 2026/04/10")).Should().Contain(i => i.Title.StartsWith("2026-04-10 연차 1일 기록"));
    }

    [Fact]
    public async Task Hash_of_a_path_with_a_space_lists_every_algorithm()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "my docs.txt");
            File.WriteAllText(path, "hello");
            (await L.Ask("hash " + path)).Select(i => i.Title).Should().Contain(new[] { "MD5", "SHA1", "SHA256", "SHA512" });
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task Json_skill_with_a_cache_answers_each_query_with_its_own_results()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                try
                {
                    var ctx = await server.GetContextAsync();
                    var body = JsonSerializer.Serialize(new { results = new[] { new { title = ctx.Request.QueryString["q"] } } });
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
                catch (Exception) { return; }
            }
        });
        var skill = new JsonSkillHandler(new JsonSkillDefinition
        {
            Prefix = "wiki",
            Request = new JsonSkillRequest { Url = $"http://127.0.0.1:{port}/?q={{{{INPUT}}}}" },
            Response = new JsonSkillResponse(),
            Cache = new JsonSkillCache { Ttl = 60 },
        });

        (await skill.GetItemsAsync("apple", CancellationToken.None)).Should().ContainSingle(i => i.Title == "apple");
        (await skill.GetItemsAsync("banana", CancellationToken.None)).Should().ContainSingle(i => i.Title == "banana");
    }

    [Fact]
    public async Task Calc_log_takes_a_base_and_a_range_error_shows_alone()
    {
        (await L.Ask("calc log 2 8")).Should().Contain(i => i.Title == "log_(2) 8 = 3");
        (await L.Ask("calc log 10 1")).Should().Contain(i => i.Title == "log_(10) 1 = 0");
        (await L.Ask("calc sqrt -4")).Should().NotContain(i => i.Title.StartsWith("알 수 없는 함수"));
    }
}
