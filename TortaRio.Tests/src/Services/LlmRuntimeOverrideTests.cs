/*
 * Exercises LlmService's layered runtime state and connection resolution, mostly through
 * reflection on non-public members. Route overrides (service and model) and inference overrides
 * (temperature and reasoning effort) are separate layers, so popping one leaves the other in
 * place. ResolveServerInfo is checked for three things: choosing between global vLLM settings and
 * a matching registered model, decrypting stored keys, and combining TLS flags.
 * GetRuntimeConnectionSnapshot is checked for reporting a key's presence rather than its value.
 * AgentLoopService is checked for turning a skill policy block in a system message into runtime
 * options.
 */
using System.Reflection;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

public class LlmRuntimeOverrideTests
{
    [Fact]
    public void PushInferenceOverride_PopInferenceOverride_RestoresPreviousState()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "base-model";
        settings.Settings.Llm.Temperature = 0.7;

        using var llm = new LlmService(settings);
        // The route override goes on first and the inference override on top of it; the asserts
        // below rely on popping the latter leaving the former intact.
        llm.PushRouteOverride("gemini", "gemini-2.5-pro");
        llm.PushInferenceOverride(reasoningEffort: "high", temperature: 0.2);

        llm.GetCurrentModelInfo().service.Should().Be("gemini");
        llm.GetCurrentModelInfo().model.Should().Be("gemini-2.5-pro");
        // Temperature and reasoning effort have no public getter here, so the private resolvers
        // are called through InvokePrivate.
        InvokePrivate<double>(llm, "ResolveTemperature").Should().Be(0.2);
        InvokePrivate<string?>(llm, "ResolveReasoningEffort").Should().Be("high");

        llm.PopInferenceOverride();

        llm.GetCurrentModelInfo().service.Should().Be("gemini");
        llm.GetCurrentModelInfo().model.Should().Be("gemini-2.5-pro");
        // After the pop, values fall back to the settings: 0.7 from Temperature, and a null effort
        // because none is configured.
        InvokePrivate<double>(llm, "ResolveTemperature").Should().Be(0.7);
        InvokePrivate<string?>(llm, "ResolveReasoningEffort").Should().BeNull();

        // Clearing the route returns service and model to the configured ollama and base-model.
        llm.ClearRouteOverride();
        llm.GetCurrentModelInfo().service.Should().Be("ollama");
        llm.GetCurrentModelInfo().model.Should().Be("base-model");
    }

    [Fact]
    public void AgentLoop_ResolveSkillRuntimeOverrides_MapsModelAndEffort()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "base-model";
        var llmSettings = settings.Settings.Llm;
        // The alias matches the policy's preferred_model, and the entry's Service supplies the
        // vllm value the result must report, even though the active service is ollama.
        llmSettings.RegisteredModels = new List<RegisteredModel>
        {
            new()
            {
                Alias = "gpt-5.4",
                EncryptedModelName = "gpt-5.4",
                Service = "vllm"
            }
        };

        using var llm = new LlmService(settings);
        var loop = new AgentLoopService(llm, ToolRegistry.CreateDefault(), settings);
        var messages = new List<ChatMessage>
        {
            new()
            {
                // Policy lines use "- key: value" under a "[Skill Runtime Policy]" header, with
                // comma-separated lists; allowed_tools mixes a display name (Read) with a tool id
                // (process).
                Role = "system",
                Content =
                    "[Skill Runtime Policy]\n" +
                    "- preferred_model: gpt-5.4\n" +
                    "- reasoning_effort: high\n" +
                    "- execution_context: fork\n" +
                    "- allowed_tools: Read, process\n" +
                    "- hook_names: lint-pre, verify-post\n" +
                    "- hook_filters: lint-pre@pre@file_edit, verify-post@post@*"
            },
            new() { Role = "user", Content = "test" }
        };

        // The method is non-public and its result is read by property name, so renaming a property
        // makes GetProperty return null and the test throw.
        var method = typeof(AgentLoopService).GetMethod("ResolveSkillRuntimeOverrides", BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();

        var result = method!.Invoke(loop, new object?[] { messages });
        result.Should().NotBeNull();

        var type = result!.GetType();
        type.GetProperty("Service")!.GetValue(result).Should().Be("vllm");
        type.GetProperty("Model")!.GetValue(result).Should().Be("gpt-5.4");
        type.GetProperty("ReasoningEffort")!.GetValue(result).Should().Be("high");
        // No temperature appears in the policy, yet 0.2 is expected, so the method supplies this
        // value itself rather than reading it from the text.
        type.GetProperty("Temperature")!.GetValue(result).Should().Be(0.2);
        type.GetProperty("RequireForkExecution")!.GetValue(result).Should().Be(true);
        // Read is expected back as file_read, so policy tool names are mapped to registry ids,
        // while process passes through as written.
        var allowed = (IReadOnlySet<string>)type.GetProperty("AllowedToolNames")!.GetValue(result)!;
        allowed.Should().Contain("file_read");
        allowed.Should().Contain("process");
        var hookNames = (IReadOnlySet<string>)type.GetProperty("HookNames")!.GetValue(result)!;
        hookNames.Should().Contain("lint-pre");
        hookNames.Should().Contain("verify-post");
        // Filters take the form name@stage@tool; only non-emptiness is checked here, not how each
        // entry is parsed.
        var hookFilters = (IReadOnlyList<object>)type.GetProperty("HookFilters")!.GetValue(result)!;
        hookFilters.Should().NotBeEmpty();
    }

    /// <summary>
    /// Calls a parameterless non-public instance method by name and casts its result; the assertion
    /// gives a clear failure if the name no longer exists.
    /// </summary>
    private static T InvokePrivate<T>(object instance, string methodName)
    {
        var method = instance.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();
        return (T)method!.Invoke(instance, null)!;
    }

    [Fact]
    public void ResolveServerInfo_VllmGlobalInsecureTls_ShouldBeApplied()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "vllm";
        settings.Settings.Llm.Model = "vllm-model";
        settings.Settings.Llm.VllmEndpoint = "https://vllm.internal";
        settings.Settings.Llm.VllmApiKey = "global-key";
        settings.Settings.Llm.VllmAllowInsecureTls = true;
        // Encryption is off, so the key strings are expected back exactly as stored.
        settings.Settings.Llm.EncryptionEnabled = false;

        using var llm = new LlmService(settings);
        var method = typeof(LlmService).GetMethod("ResolveServerInfo", BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();

        var result = method!.Invoke(llm, null);
        // The boxed ValueTuple<string, string, bool> can be cast to a named tuple because element
        // names exist only at compile time; the order endpoint, key, allow is what must match.
        var info = ((string endpoint, string key, bool allow))result!;
        info.endpoint.Should().Be("https://vllm.internal");
        info.key.Should().Be("global-key");
        info.allow.Should().BeTrue();
    }

    [Fact]
    public void ResolveServerInfo_RegisteredModelOverride_ShouldUseEndpointAndApiKey()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "vllm";
        settings.Settings.Llm.Model = "corp-vllm-model";
        settings.Settings.Llm.VllmEndpoint = "https://fallback.internal";
        settings.Settings.Llm.VllmApiKey = "fallback-key";
        settings.Settings.Llm.VllmAllowInsecureTls = false;
        settings.Settings.Llm.EncryptionEnabled = false;
        var llmSettings = settings.Settings.Llm;
        llmSettings.RegisteredModels = new List<RegisteredModel>
        {
            new()
            {
                // The configured Model equals this entry's EncryptedModelName, not its Alias, and
                // the entry's endpoint, key and TLS flag are expected to replace the global vLLM
                // ones.
                Alias = "corp",
                EncryptedModelName = "corp-vllm-model",
                Service = "vllm",
                Endpoint = "https://model.internal",
                ApiKey = "model-key",
                AllowInsecureTls = true,
            }
        };

        using var llm = new LlmService(settings);
        var method = typeof(LlmService).GetMethod("ResolveServerInfo", BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();

        var result = method!.Invoke(llm, null);
        var info = ((string endpoint, string key, bool allow))result!;
        info.endpoint.Should().Be("https://model.internal");
        info.key.Should().Be("model-key");
        info.allow.Should().BeTrue();
    }

    [Fact]
    public void ResolveServerInfo_VllmEncryptedApiKey_ShouldBeDecryptedAtRuntime()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "vllm";
        settings.Settings.Llm.Model = "corp-vllm-model";
        settings.Settings.Llm.VllmEndpoint = "https://secure.internal";
        settings.Settings.Llm.EncryptionEnabled = true;
        // The key is stored encrypted in settings and ResolveServerInfo must return the plaintext,
        // so decryption happens at resolve time.
        settings.Settings.Llm.VllmApiKey = CryptoService.EncryptIfEnabled("enc-key-value", true);

        using var llm = new LlmService(settings);
        var method = typeof(LlmService).GetMethod("ResolveServerInfo", BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();

        var result = method!.Invoke(llm, null);
        var info = ((string endpoint, string key, bool allow))result!;
        info.endpoint.Should().Be("https://secure.internal");
        info.key.Should().Be("enc-key-value");
    }

    [Fact]
    public void ResolveServerInfo_RegisteredModelInsecureFalse_GlobalInsecureTrue_ShouldRemainTrue()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "vllm";
        settings.Settings.Llm.Model = "corp-vllm-model";
        settings.Settings.Llm.VllmEndpoint = "https://fallback.internal";
        settings.Settings.Llm.VllmApiKey = "fallback-key";
        // Global insecure TLS is on while the matching entry has it off; the expected true shows
        // the entry's false does not override the global true.
        settings.Settings.Llm.VllmAllowInsecureTls = true;
        settings.Settings.Llm.EncryptionEnabled = false;
        var llmSettings = settings.Settings.Llm;
        llmSettings.RegisteredModels = new List<RegisteredModel>
        {
            new()
            {
                Alias = "corp",
                EncryptedModelName = "corp-vllm-model",
                Service = "vllm",
                Endpoint = "https://model.internal",
                ApiKey = "model-key",
                AllowInsecureTls = false,
            }
        };

        using var llm = new LlmService(settings);
        var method = typeof(LlmService).GetMethod("ResolveServerInfo", BindingFlags.Instance | BindingFlags.NonPublic);
        method.Should().NotBeNull();

        var result = method!.Invoke(llm, null);
        var info = ((string endpoint, string key, bool allow))result!;
        info.allow.Should().BeTrue();
    }

    [Fact]
    public void GetRuntimeConnectionSnapshot_Vllm_ShouldExposeMaskedRuntimeInputs()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "vllm";
        settings.Settings.Llm.Model = "corp-vllm-model";
        settings.Settings.Llm.VllmEndpoint = "https://model.internal:8443";
        settings.Settings.Llm.VllmApiKey = "model-key";
        settings.Settings.Llm.VllmAllowInsecureTls = true;
        settings.Settings.Llm.EncryptionEnabled = false;

        using var llm = new LlmService(settings);
        // The snapshot exposes the resolved values plus a HasApiKey flag in place of the key
        // itself.
        var snapshot = llm.GetRuntimeConnectionSnapshot();

        snapshot.Service.Should().Be("vllm");
        snapshot.Model.Should().Be("corp-vllm-model");
        snapshot.Endpoint.Should().Be("https://model.internal:8443");
        snapshot.AllowInsecureTls.Should().BeTrue();
        snapshot.HasApiKey.Should().BeTrue();
    }

    [Fact]
    public void GetRuntimeConnectionSnapshot_OllamaWithoutKey_ShouldReportNoKey()
    {
        var settings = new SettingsService();
        settings.Settings.Llm.Service = "ollama";
        settings.Settings.Llm.Model = "qwen2.5-coder";
        settings.Settings.Llm.OllamaEndpoint = "http://localhost:11434";
        // An empty key must read as absent; no TLS setting is given for ollama, and the snapshot
        // is expected to report false.
        settings.Settings.Llm.OllamaApiKey = "";
        settings.Settings.Llm.EncryptionEnabled = false;

        using var llm = new LlmService(settings);
        var snapshot = llm.GetRuntimeConnectionSnapshot();

        snapshot.Service.Should().Be("ollama");
        snapshot.Model.Should().Be("qwen2.5-coder");
        snapshot.Endpoint.Should().Be("http://localhost:11434");
        snapshot.AllowInsecureTls.Should().BeFalse();
        snapshot.HasApiKey.Should().BeFalse();
    }
}
