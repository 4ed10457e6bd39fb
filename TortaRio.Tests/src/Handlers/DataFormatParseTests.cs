/*
 * The YAML and TOML handlers parse the clipboard, which needs WPF, so their parsers are called
 * here by reflection with the text a user would copy.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using FluentAssertions;
using TortaRio.Handlers;
using Xunit;

namespace TortaRio.Tests.Handlers;

public class DataFormatParseTests
{
    private static ITuple Parse(Type handler, string method, string text)
    {
        var m = handler.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
        m.Should().NotBeNull();
        return (ITuple)m!.Invoke(null, new object[] { text })!;
    }

    [Fact]
    public void Yaml_list_of_mappings_keeps_every_key_of_each_item()
    {
        var t = Parse(typeof(YamlHandler), "ParseYaml", "- name: a\n  port: 1\n- name: b\n  port: 2\n");
        t[1].Should().BeNull();
        var list = t[0].Should().BeAssignableTo<IList>().Subject;
        list.Count.Should().Be(2);
        var second = list[1].Should().BeAssignableTo<IDictionary<string, object?>>().Subject;
        second["name"].Should().Be("b");
        second["port"].Should().Be(2L);
    }

    [Fact]
    public void Yaml_line_without_a_key_is_an_error_but_a_block_scalar_is_not()
    {
        Parse(typeof(YamlHandler), "ParseYaml", "name: app\nversion 1.0\n")[1].Should().NotBeNull();
        Parse(typeof(YamlHandler), "ParseYaml", "server:\n  port: 80\n  host localhost\n")[1].Should().NotBeNull();
        Parse(typeof(YamlHandler), "ParseYaml", "run: |\n  echo hi\n  echo bye\nname: x\n---\nname: y\n")[1].Should().BeNull();
    }

    [Fact]
    public void Yaml_list_at_its_key_s_indent_stays_that_key_s_value()
    {
        var t = Parse(typeof(YamlHandler), "ParseYaml", "name: app\ntags:\n- a\n- b\nport: 80\n");
        t[1].Should().BeNull();
        var root = t[0].Should().BeAssignableTo<IDictionary<string, object?>>().Subject;
        root["name"].Should().Be("app");
        root["tags"].Should().BeAssignableTo<IList>().Which.Count.Should().Be(2);
        root["port"].Should().Be(80L);
    }

    [Fact]
    public void Toml_array_of_tables_keeps_each_entry()
    {
        var t = Parse(typeof(TomlHandler), "ParseToml", "[[server]]\nname = \"a\"\n[[server]]\nname = \"b\"\n");
        t[1].Should().BeNull();
        var root = t[0].Should().BeAssignableTo<IDictionary<string, object?>>().Subject;
        var servers = root["server"].Should().BeAssignableTo<IList>().Subject;
        servers.Count.Should().Be(2);
        ((IDictionary<string, object?>)servers[0]!)["name"].Should().Be("a");
    }

    [Fact]
    public void Toml_line_without_a_value_is_an_error_but_a_multi_line_array_is_not()
    {
        Parse(typeof(TomlHandler), "ParseToml", "name = \"a\"\nport 80\n")[1].Should().NotBeNull();
        Parse(typeof(TomlHandler), "ParseToml", "deps = [\n  \"a\",\n  \"b\",\n]\nname = \"x\"\n")[1].Should().BeNull();
    }
}
