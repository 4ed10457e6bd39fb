/*
 * "*" is the short form of "info ": the same system information under a one-key prefix.
 */
namespace TortaRio.Handlers;

public class StarInfoHandler : SystemInfoHandler
{
    public override string Prefix => "*";
}
