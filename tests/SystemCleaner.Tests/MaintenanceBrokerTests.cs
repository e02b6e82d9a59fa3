/*
 * Checks that WrapScript puts a valid pipe name in single quotes and throws ArgumentException for
 * another prefix, a trailing quote and newline, or upper case.
 */
using SystemCleaner;

namespace SystemCleaner.Tests;

public class MaintenanceBrokerTests
{
    [Fact]
    public void WrapScriptAcceptsOnlyTheChannelNameRunAsyncGives()
    {
        var pipe = "5011-" + Guid.NewGuid().ToString("N");
        Assert.Contains("'" + pipe + "'", MaintenanceBroker.WrapScript(pipe, "'body'"));
        foreach (var bad in new[] { "lanrino-" + Guid.NewGuid().ToString("N"), pipe + "'\n", pipe.ToUpperInvariant() })
            Assert.Throws<ArgumentException>(() => MaintenanceBroker.WrapScript(bad, "'body'"));
    }
}
