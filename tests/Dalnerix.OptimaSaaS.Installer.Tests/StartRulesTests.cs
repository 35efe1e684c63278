using Dalnerix.OptimaSaaS.Installer;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class StartRulesTests
{
    [Fact]
    public void NoSwitchRunsTheWizard() => Assert.Equal(SetupAction.Wizard, SetupCommand.Parse([]));
}
