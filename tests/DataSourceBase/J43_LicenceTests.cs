/*
 * Runs each licence checker, both on its own and inside a plug-in data source, against keys it
 * must refuse: no key, a key that is not a GUID, a GUID that matches no login, and a missing
 * login. Licensed takes checker factories and hands each one a closure over its Login field.
 * Changing Login after construction therefore changes what every checker sees on its next check.
 * The tests compare the reported LicenseState and ExpiredDate, and never expect a key to be
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// J43: no key is made here; every case is a refusal.
    /// </summary>
    public class J43_LicenceTests
    {
        /// <summary>
        /// Passed as the second constructor argument of the licence and limit checkers built below.
        /// </summary>
        private const string Gate = "H7GATE";
        /// <summary>A well-formed GUID that decodes for no login.</summary>
        private const string ForeignGuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        /// <summary>
        /// The data source reads Key from this object when Settings is assigned, so assigning new
        /// settings makes it take the key again.
        /// </summary>
        public sealed class Settings : ILicenseSettings
        {
            public string Key { get; set; }
        }

        /// <summary>A plug-in whose checkers the test picks; the login is its user's.</summary>
        public sealed class Licensed : AbstractDataSource<BaseSecurity>
        {
            public string Login = "trader";
            /// <summary>
            /// Factories that take a login supplier and return a checker; an empty array leaves the
            /// source with no checker at all.
            /// </summary>
            private readonly Func<Func<string>, ILicenseChecker>[] m_checkers;

            public Licensed(params Func<Func<string>, ILicenseChecker>[] checkers) : base("H7Lic", "H7", Path.GetTempPath())
            {
                m_checkers = checkers;
            }

            /// <summary>
            /// Each checker gets a lambda that reads Login at call time, so setting Login to null
            /// later makes the checkers report a missing login.
            /// </summary>
            protected override IList<ILicenseChecker> CreateLicenseCheckers() => Array.ConvertAll(m_checkers, make => make(() => Login));

            /// <summary>
            /// Returns null because these tests never ask for security data.
            /// </summary>
            protected override SecDataHelper MakeSecurityData(SecurityHelper sec) => null;
        }

        /// <summary>
        /// Lic, Limit and Check have the Func&lt;Func&lt;string&gt;, ILicenseChecker&gt; shape, so
        /// they serve both as params for Licensed and as theory data.
        /// </summary>
        private static ILicenseChecker Lic(Func<string> login) => new DataSourceLicHelper(login, Gate);
        private static ILicenseChecker Limit(Func<string> login) => new LimitLicenseChecker(login, Gate);
        /// <summary>
        /// The numeric and flag arguments are passed as they stand.
        /// </summary>
        private static ILicenseChecker Check(Func<string> login) => new DataSourceCheckHelper(login, 0x48374741, 1.0, true);

        [Fact]
        public void J43_DataSource_ReportsTheRefusalsOfItsChecker()
        {
            // Empty settings carry no key, so the state is NoKey.
            var ds = new Licensed(Lic) { Settings = new Settings() };
            Assert.Equal(LicenseState.NoKey, ds.LicenseState);

            // A key that is not a GUID is reported as InvalidUser, not as a separate malformed
            // state.
            ds.Key = "not-a-key";
            Assert.Equal(LicenseState.InvalidUser, ds.LicenseState);
            ds.Key = ForeignGuid;
            Assert.Equal(LicenseState.InvalidUser, ds.LicenseState);
            // After a refusal the checker still reports this fixed ExpiredDate.
            Assert.Equal(new DateTime(2010, 5, 15), ds.ExpiredDate);
            // The key is still set, so the checker now refuses because the login is missing.
            ds.Login = null;
            Assert.Equal(LicenseState.NoLogin, ds.LicenseState);

            // Trying a key leaves the saved key's state alone.
            Assert.Equal(LicenseState.NoKey, ds.CheckKey(""));
            // CheckKey returned its own result without replacing the state of the saved key.
            Assert.Equal(LicenseState.NoLogin, ds.LicenseState);
            // Saved settings holding a key that is no GUID are taken again.
            ds.Settings = new Settings { Key = "not-a-key" };
            // Login is still null, so the newly taken key is refused as NoLogin.
            Assert.Equal(LicenseState.NoLogin, ds.LicenseState);
        }

        /// <summary>
        /// The three checker factories are paired with the state each reports when the login is
        /// missing; only LimitLicenseChecker reports InvalidUser instead of NoLogin.
        /// </summary>
        public static IEnumerable<object[]> Refusals()
        {
            Func<Func<string>, ILicenseChecker> lic = Lic, limit = Limit, check = Check;
            foreach (var (make, noLogin) in new[] { (lic, LicenseState.NoLogin), (limit, LicenseState.InvalidUser), (check, LicenseState.NoLogin) })
            {
                // A null key gives NoKey for all three checkers, even though a login is present.
                yield return new object[] { make, null, "trader", LicenseState.NoKey };
                yield return new object[] { make, "{not a guid}", "trader", LicenseState.InvalidUser };
                yield return new object[] { make, ForeignGuid, "trader", LicenseState.InvalidUser };
                yield return new object[] { make, ForeignGuid, null, noLogin };
            }
        }

        [Theory]
        [MemberData(nameof(Refusals))]
        public void J43_Checkers_RefuseAMissingMalformedOrForeignKey(Func<Func<string>, ILicenseChecker> make, string key, string login, LicenseState expected)
        {
            var checker = make(() => login);
            // Update hands the key to the checker, and GetState afterwards reports the result for
            // that key.
            checker.Update(key);
            Assert.Equal(expected, checker.GetState());
            Assert.Equal(new DateTime(2010, 5, 15), checker.ExpiredDate);
        }

        [Fact]
        public void J43_SeveralCheckers_TheSourceReportsTheFirstRefusal_NoneIsUndefined()
        {
            // Limit comes first and reports InvalidUser for the missing login, while Lic would
            // report NoLogin; the source returns the first checker's refusal.
            var two = new Licensed(Limit, Lic) { Login = null };
            Assert.Equal(LicenseState.InvalidUser, two.CheckKey(ForeignGuid));

            // With no checkers, both the saved key and a tried key give Undefined, and ExpiredDate
            // stays at DateTime.MinValue.
            var none = new Licensed { Settings = new Settings { Key = ForeignGuid } };
            Assert.Equal(LicenseState.Undefined, none.LicenseState);
            Assert.Equal(LicenseState.Undefined, none.CheckKey(ForeignGuid));
            Assert.Equal(DateTime.MinValue, none.ExpiredDate);
        }
    }
}
