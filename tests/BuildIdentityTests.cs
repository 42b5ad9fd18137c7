using App.DeviceAttestation;
using Xunit;

namespace CAMPUS.Tests;

public class BuildIdentityTests
{
    [Fact]
    public void ValidateBuildInfo_AcceptsWhatTheBuildBaked()
    {
        BuildIdentity.ValidateBuildInfo();
    }

    /// <summary>Issue returns before it touches the key, so none is needed here.</summary>
    [Fact]
    public void Issue_GivesNullForAnInvalidChallengeIdOrName()
    {
        string kennung = new('a', 16);
        // Challenge id: missing, too short, too long, or a character outside letters, digits, _ and -.
        Assert.Null(BuildIdentity.Issue(null!, null, "anna"));
        Assert.Null(BuildIdentity.Issue(null!, new string('a', 15), "anna"));
        Assert.Null(BuildIdentity.Issue(null!, new string('a', 129), "anna"));
        Assert.Null(BuildIdentity.Issue(null!, kennung + ".", "anna"));
        // Name: missing, empty after trimming, too long, or holding a control character.
        Assert.Null(BuildIdentity.Issue(null!, kennung, null));
        Assert.Null(BuildIdentity.Issue(null!, kennung, " \t "));
        Assert.Null(BuildIdentity.Issue(null!, kennung, new string('a', 201)));
        Assert.Null(BuildIdentity.Issue(null!, kennung, "an\u0007na"));
    }
}
