/*
 * Checks that SetCurrentUne on the shared HostContext raises CurrentUneChanged only after both the
 * id and the name are set.
 */
using MelsaTro.Tools.Core.Infrastructure;
using Xunit;

namespace MelsaTro.Tools.Tests;

public class HostContextTests
{
    [Fact]
    public void SetCurrentUne_RaisesCurrentUneChangedWithBothValuesSet()
    {
        var context = HostContext.Instance;
        (int? Id, string Name)? seen = null;
        void Handler(object? sender, System.EventArgs e) => seen = (context.CurrentUneId, context.CurrentUneName);
        context.CurrentUneChanged += Handler;
        try
        {
            context.SetCurrentUne(7, "Residencias El Parque");
        }
        finally
        {
            // The handler is detached in finally, so the singleton keeps no handler from this
            // test.
            context.CurrentUneChanged -= Handler;
        }

        Assert.Equal((7, "Residencias El Parque"), seen);
    }
}
