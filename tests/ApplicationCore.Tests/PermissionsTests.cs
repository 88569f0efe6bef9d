/*
 * Checks PermissionsHelper against claim strings in the format TestApp.AllPermissions uses. It
 * asks three questions: whether a claim lets a user run an operation on one token, whether it
 * could let a user operate a resource in a named scope, and whether it allows creating a top-level
 * resource. Every token check uses the one OATH token below.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Authorization.ObjectOperations;
using ApplicationCore.Entities;
using Xunit;

namespace ApplicationCore.Tests;

public class PermissionsTests
{
    /// <summary>
    /// The second constructor argument is the token store id, 7, which is where Seed in the FIDO
    /// tests passes the store id. TokenId is set to 5 on top. The store-scoped claims below are
    /// measured against store 7.
    /// </summary>
    private static readonly OathOtpToken Token = new(1, 7, "S1", [1, 2, 3], 0, 1, false, 1, null) { TokenId = 5 };

    [Fact]
    public async Task J01_Permissions()
    {
        // AllPermissions covers every operation on every object of organisation 1, so reading the
        // token passes.
        Assert.True(await PermissionsHelper.CanUserOperateResource(TestApp.AllPermissions, Token, "RD"));
        Assert.True(PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense("1/*~0/0/CR/POL", 1, "POL"));

        // A claim of another organisation.
        Assert.False(await PermissionsHelper.CanUserOperateResource("2/*~0/0/*/*", Token, "RD"));

        // The four policy operations.
        Assert.Equal(4, ((System.Collections.IList)PolicyOperations.GetPolicyOperationList()).Count);
    }

    [Fact]
    public async Task TokenStoreScopeGrantsOnlyItsStoreAndOperation()
    {
        // Per these asserts, a TKS scope of 7 or 0 allows RD on the token in store 7. A scope of 8
        // does not, an RD claim gives no DE, and a blank claim gives nothing.
        Assert.True(await PermissionsHelper.CanUserOperateResource("1/TKS~7/0/RD/TOK", Token, "RD"));
        Assert.True(await PermissionsHelper.CanUserOperateResource("1/TKS~0/0/RD/TOK", Token, "RD"));
        Assert.False(await PermissionsHelper.CanUserOperateResource("1/TKS~8/0/RD/TOK", Token, "RD"));
        Assert.False(await PermissionsHelper.CanUserOperateResource("1/TKS~7/0/RD/TOK", Token, "DE"));
        Assert.False(await PermissionsHelper.CanUserOperateResource(" ", Token, "RD"));

        // A claim for store 12 does not cover store 1.
        Assert.True(PermissionsHelper.CanUserPotentiallyOperateResource("1/TKS~1/0/RD/TOK", 1, "TOK", "RD", "TKS~1"));
        Assert.False(PermissionsHelper.CanUserPotentiallyOperateResource("1/TKS~12/0/RD/TOK", 1, "TOK", "RD", "TKS~1"));
    }

    [Fact]
    public void TopLevelCreateNeedsSystemScopeAndCreateOperation()
    {
        // Each of the first three claims lacks one part: RD instead of CR, a TKS scope instead of
        // the wildcard one, or POL where TOK is asked. The full wildcard claim then passes for
        // TOK.
        Assert.False(PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense("1/*~0/0/RD/POL", 1, "POL"));
        Assert.False(PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense("1/TKS~0/0/CR/POL", 1, "POL"));
        Assert.False(PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense("1/*~0/0/CR/POL", 1, "TOK"));
        Assert.True(PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense("1/*~0/0/*/*", 1, "TOK"));
    }
}
