using Dalnerix.OptimaSaaS.Installer;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class InstallLocationTests
{
    /// <summary>
    /// Expected result when a parent folder is chosen: the product name appended once to /srv/Apps.
    /// </summary>
    private const string Named = "/srv/Apps/" + Product.Name;

    [Theory]
    [InlineData("/srv/Current", "/srv/Legacy", "/srv/Current")]
    [InlineData("/srv/Current", "", "/srv/Current")]
    [InlineData("", "/srv/Legacy", "/srv/Legacy")]
    [InlineData("", "", null)]
    public void InitialPrefersCurrentThenLegacyThenDefault(string current, string legacy, string? expected)
        => Assert.Equal(expected ?? Product.DefaultDirectory, InstallLocation.Initial(current, legacy));

    /// <summary>
    /// The product name is appended after blanks, a trailing separator and ".." are removed. A path
    /// already ending in the name, or equal to the current folder in any letter case, is kept with
    /// its typed casing. "/" gives "/" plus the name, with no doubled separator.
    /// </summary>
    [Theory]
    [InlineData("  /srv/Apps  ", "", Named)]
    [InlineData("/srv/Apps/", "", Named)]
    [InlineData("/srv/x/../Apps", "/srv/Current", Named)]
    [InlineData("/srv/Apps/" + Product.Name + "/", "", Named)]
    [InlineData("/srv/Apps/DALNERIX ERP OPTIMA SAAS", "", "/srv/Apps/DALNERIX ERP OPTIMA SAAS")]
    [InlineData("/srv/Current", "/srv/Current/", "/srv/Current")]
    [InlineData("/srv/current/", "/srv/Current", "/srv/current")]
    [InlineData("/", "", "/" + Product.Name)]
    public void ResolveAppendsTheProductNameToAChosenParent(string path, string current, string expected)
        => Assert.Equal(expected, InstallLocation.Resolve(path, current));
}
