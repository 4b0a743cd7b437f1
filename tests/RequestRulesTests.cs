/*
 * Checks that RequestRules.Validate returns null for an acceptable FarmRequest and otherwise
 * returns the refusal text for a disabled visit, an empty request ID or a travel kind outside the
 * enum.
 */
using MultiFarm.Core;
using Xunit;

namespace MultiFarm.Tests;

public class RequestRulesTests
{
    [Fact]
    public void AcceptsWellFormedRequestAndRefusesDisabledVisit()
    {
        // An N-format GUID, 32 hex digits with no dashes, serves as a well-formed request ID.
        var request = new FarmRequest { RequestId = Guid.NewGuid().ToString("N"), Kind = TravelKind.Visit, TargetOwner = 7 };
        Assert.Null(RequestRules.Validate(request, visitsEnabled: true));
        Assert.Equal("Farm visits are disabled.", RequestRules.Validate(request, visitsEnabled: false));
        Assert.Equal("Invalid request ID.", RequestRules.Validate(new FarmRequest { RequestId = "" }, true));
        Assert.Equal("Unknown travel kind.", RequestRules.Validate(new FarmRequest { RequestId = Guid.NewGuid().ToString("N"), Kind = (TravelKind)99 }, true));
    }
}
