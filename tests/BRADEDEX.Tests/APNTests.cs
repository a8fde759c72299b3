/*
 * Checks how APN converts authentication types to and from text, and how it compares for equality.
 * StringToAuthenticationType ignores case but needs a space, not an underscore, between MSCHAP and
 * V2. The text form comes back upper case. Equality covers all five fields, compares the name
 * case-sensitively, and agrees between ==, != and Equals, and in a HashSet.
 */
using System;
using System.Collections.Generic;
using BRADEDEX.InformationTypes;
using Xunit;

public class APNTests
{
    [Fact]
    public void AuthenticationTextConvertsBothWaysAndAllFieldsDecideEquality()
    {
        Assert.Equal(APN.AuthenticationTypeEnum.MSCHAP_V2, APN.StringToAuthenticationType("mschap v2"));
        Assert.Equal("MSCHAP V2", APN.AuthenticationTypeToString(APN.AuthenticationTypeEnum.MSCHAP_V2));

        var apn = new APN("internet", "user", "pass", "26201", "PAP");
        Assert.True(apn == new APN("internet", "user", "pass", "26201", APN.AuthenticationTypeEnum.PAP));
        Assert.True(apn != new APN("Internet", "user", "pass", "26201", "PAP"));
        Assert.True(apn != new APN("internet", "other", "pass", "26201", "PAP"));
        Assert.True(apn != new APN("internet", "user", "other", "26201", "PAP"));
        Assert.True(apn != new APN("internet", "user", "pass", "26202", "PAP"));
        Assert.True(apn != new APN("internet", "user", "pass", "26201", "CHAP"));
        Assert.False(apn == null);
        // An APN built from the name alone equals one with empty user, password and PLMN and
        // authentication None.
        Assert.True(new APN("internet") == new APN("internet", "", "", "", "None"));
        Assert.True(apn.Equals(new APN("internet", "user", "pass", "26201", "PAP")));
        // Two equal APNs hash alike, so the set keeps only one of them.
        Assert.Single(new HashSet<APN> { apn, new APN("internet", "user", "pass", "26201", "PAP") });
    }

    [Fact]
    public void UnknownAuthenticationTextThrows()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => APN.StringToAuthenticationType("MSCHAP_V2"));
    }
}
