/*
 * Runs the hook runner's non-public static payload parser through reflection on raw hook output
 * and checks the four out values it fills. Each test hands a JSON string or plain text to the
 * shared helper, which invokes the parser and copies its out arguments back. The cases cover
 * permissions given as an object or as an array, context given as an array or an object, and text
 * that is not JSON.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Xunit;
using FluentAssertions;
using TortaRio.Services.Agent;

namespace TortaRio.Tests.Services;

public class AgentHookRunnerTests
{
    [Fact]
    public void TryParseStructuredPayload_ParsesExtendedPermissionAndContextShapes()
    {
        // The permissions mix a bare string value with an object holding a permission property,
        // and both must come out as a plain string per tool.
        var ok = InvokeTryParseStructuredPayload(
            """
            {
              "updatedInput": { "path": "src/app.cs" },
              "updatedPermissions": {
                "file_write": "auto",
                "http_tool": { "permission": "deny" }
              },
              "additionalContext": ["line1", "line2"],
              "message": "ok"
            }
            """,
            out var updatedInput,
            out var updatedPermissions,
            out var additionalContext,
            out var message);

        ok.Should().BeTrue();
        updatedInput.HasValue.Should().BeTrue();
        updatedInput!.Value.TryGetProperty("path", out var pathProp).Should().BeTrue();
        pathProp.GetString().Should().Be("src/app.cs");
        updatedPermissions.Should().NotBeNull();
        updatedPermissions!["file_write"].Should().Be("auto");
        updatedPermissions["http_tool"].Should().Be("deny");
        // The two array entries are expected joined with a single newline.
        additionalContext.Should().Be("line1\nline2");
        message.Should().Be("ok");
    }

    [Fact]
    public void TryParseStructuredPayload_ParsesPermissionUpdatesArrayAlias()
    {
        // Each array entry maps its tool to its permission, giving the same dictionary shape as
        // the object form.
        var ok = InvokeTryParseStructuredPayload(
            """
            {
              "permissionUpdates": [
                { "tool": "file_edit", "permission": "ask" },
                { "tool": "*", "permission": "deny" }
              ]
            }
            """,
            out _,
            out var updatedPermissions,
            out _,
            out _);

        ok.Should().BeTrue();
        updatedPermissions.Should().NotBeNull();
        updatedPermissions!["file_edit"].Should().Be("ask");
        // The wildcard tool name is kept as a literal key.
        updatedPermissions["*"].Should().Be("deny");
    }

    [Fact]
    public void TryParseStructuredPayload_ReturnsFalseForNonJsonOutput()
    {
        var ok = InvokeTryParseStructuredPayload(
            "plain output without json",
            out var updatedInput,
            out var updatedPermissions,
            out var additionalContext,
            out var message);

        ok.Should().BeFalse();
    }

    [Fact]
    public void TryParseStructuredPayload_ParsesAdditionalContextObjectShape()
    {
        var ok = InvokeTryParseStructuredPayload(
            """
            {
              "additionalContext": { "message": "context from object" }
            }
            """,
            out _,
            out _,
            out var additionalContext,
            out _);

        ok.Should().BeTrue();
        // For an object-shaped context, the text of its message property is expected.
        additionalContext.Should().Be("context from object");
    }

    private static bool InvokeTryParseStructuredPayload(
        string rawOutput,
        out JsonElement? updatedInput,
        out Dictionary<string, string>? updatedPermissions,
        out string? additionalContext,
        out string? message)
    {
        // The lookup is by name and binding flags, so a renamed, public or instance parser yields
        // null and fails at the next assertion.
        var method = typeof(AgentHookRunner)
            .GetMethod("TryParseStructuredPayload", BindingFlags.NonPublic | BindingFlags.Static);

        method.Should().NotBeNull();

        // Invoke writes the parser's out results into slots 1 to 4, which are then cast back.
        object?[] args = [rawOutput, null, null, null, null];
        var result = (bool)method!.Invoke(null, args)!;

        updatedInput = (JsonElement?)args[1];
        updatedPermissions = (Dictionary<string, string>?)args[2];
        additionalContext = (string?)args[3];
        message = (string?)args[4];
        return result;
    }
}
