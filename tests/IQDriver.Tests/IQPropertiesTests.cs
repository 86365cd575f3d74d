/*
 * Unit tests for IQProperties and the driver's use of it, run with xUnit on in-memory connection
 * infos and no database. They check that setters write straight through to the connection's
 * DatabaseInfo and DriverData, trimming values and dropping blank ones. They also check that
 * Update prunes the fields a provider does not use and saves the connection string. The rest cover
 * how that string is composed for each provider and Oracle mode, and how the driver's description
 * and equivalence follow from it.
 */
using System.Linq;
using System.Xml.Linq;
using IQDriver;
using LINQPad.Extensibility.DataContext;
using Xunit;

namespace IQDriver.Tests
{
    public class IQPropertiesTests
    {
        static IQProperties Props(ConnectionInfo cx, string provider)
        {
            // Every connection gets the same server, user and password, so the tests differ only
            // in provider and in what they set afterwards.
            return new IQProperties(cx) { Provider = provider, Server = "db", Username = "scott", Password = "tiger" };
        }

        [Fact]
        public void SettingsAreReadAndWrittenOnTheConnection()
        {
            var cx = new ConnectionInfo();
            // IsOracle selects the Oracle provider string. SchemaName and PortString are trimmed,
            // so " 1521 " becomes port 1521, stored as the element text "1521".
            var p = new IQProperties(cx) { IsOracle = true, Server = "db", SchemaName = "  hr  ", PortString = " 1521 " };

            Assert.Equal("Devart.Data.Oracle", cx.DatabaseInfo.Provider);
            Assert.Equal("db", cx.DatabaseInfo.Server);
            Assert.Equal("hr", p.SchemaName);
            Assert.Equal((ushort?)1521, p.Port);
            Assert.Equal("1521", (string)cx.DriverData.Element("Port"));
        }

        [Fact]
        public void BlankValuesRemoveTheirElements()
        {
            var cx = new ConnectionInfo();
            var p = new IQProperties(cx) { SID = "orcl", Home = "oh" };

            // A whitespace-only value and null both delete the element rather than store it, and
            // reading the property back gives an empty string, not null.
            p.SID = "   ";
            p.Home = null;

            Assert.Empty(cx.DriverData.Elements());
            Assert.Equal("", p.SID);
        }

        [Fact]
        public void BadPortStringClearsThePort()
        {
            var p = new IQProperties(new ConnectionInfo()) { Port = 3306 };

            // Text that does not parse as a port clears Port to null, and PortString then reads
            // back as empty.
            p.PortString = "port";

            Assert.Null(p.Port);
            Assert.Equal("", p.PortString);
        }

        /// <summary>
        /// ActualSchemaName upper-cases the schema name, so "hr" gives "HR". A blank schema name
        /// falls back to the user name, so "Scott" gives "SCOTT".
        /// </summary>
        [Theory]
        [InlineData("hr", "HR")]
        [InlineData("  ", "SCOTT")]
        public void ActualSchemaNameFallsBackToTheUserName(string schemaName, string expected)
        {
            var p = new IQProperties(new ConnectionInfo()) { Username = "Scott", SchemaName = schemaName };

            Assert.Equal(expected, p.ActualSchemaName);
        }

        [Fact]
        public void CapitalizeAndPluralizeReachTheSchemaOptions()
        {
            var cx = new ConnectionInfo();
            // Capitalize and Pluralize are stored inverted, as NoCapitalization and
            // NoPluralization on the dynamic schema options.
            var p = new IQProperties(cx) { Capitalize = false, Pluralize = true };

            Assert.True(cx.DynamicSchemaOptions.NoCapitalization);
            Assert.False(cx.DynamicSchemaOptions.NoPluralization);
            Assert.False(p.Capitalize);
            Assert.True(p.Pluralize);
        }

        /// <summary>
        /// Each case lists, in field order, the fields still non-empty after Update. Oracle keeps
        /// SID, Home, ConnectAs and the schema name but drops Database and Filename. MySQL keeps
        /// Database, and SQLite keeps only Filename, clearing even Server and Username.
        /// </summary>
        [Theory]
        [InlineData("Devart.Data.Oracle", "Server Username SchemaName SID Home ConnectAs Port")]
        [InlineData("Devart.Data.MySql", "Server Database Username SchemaName Port")]
        [InlineData("System.Data.SQLite", "Filename")]
        public void UpdateClearsWhatTheProviderDoesNotUse(string provider, string kept)
        {
            var cx = new ConnectionInfo();
            var p = Props(cx, provider);
            p.Database = "sales"; p.Filename = "x.db"; p.SchemaName = "hr"; p.SID = "orcl"; p.Home = "oh"; p.ConnectAs = "SYSDBA"; p.Port = 1521;
            // This bare empty element checks that Update also removes empty elements it did not
            // set itself.
            cx.DriverData.Add(new XElement("Empty"));

            p.Update();

            var fields = new[] { ("Server", p.Server), ("Database", p.Database), ("Filename", p.Filename), ("Username", p.Username), ("SchemaName", p.SchemaName),
                                 ("SID", p.SID), ("Home", p.Home), ("ConnectAs", p.ConnectAs), ("Port", p.PortString) };
            Assert.Equal(kept, string.Join(" ", fields.Where(f => f.Item2 != "").Select(f => f.Item1)));
            Assert.DoesNotContain(cx.DriverData.Elements(), e => e.Value == "");
            // With a password present, Update turns on encryption and stores the unmasked string,
            // GetCxString(false), as the custom connection string.
            Assert.True(cx.DatabaseInfo.EncryptCustomCxString);
            Assert.Equal(p.GetCxString(false), cx.DatabaseInfo.CustomCxString);
        }

        [Fact]
        public void UpdateDoesNotEncryptWithoutAPassword()
        {
            var cx = new ConnectionInfo();
            var p = Props(cx, "Devart.Data.Oracle");
            // An empty password leaves encryption of the stored string off.
            p.Password = "";

            p.Update();

            Assert.False(cx.DatabaseInfo.EncryptCustomCxString);
        }

        /// <summary>
        /// Key names and order depend on the provider: SQLite writes Data Source and
        /// FailIfMissing=True, and MySQL uses Uid and Pwd. Oracle writes Direct=True with SID and
        /// Port unless OCI mode is on; in OCI mode it writes Home instead and leaves out SID and
        /// Port.
        /// </summary>
        [Theory]
        [InlineData("System.Data.SQLite", false, "Data Source=x.db;FailIfMissing=True;Password=tiger")]
        [InlineData("Devart.Data.MySql", false, "Server=db;Port=1521;Database=sales;Uid=scott;Pwd=tiger")]
        [InlineData("Devart.Data.Oracle", false, "Server=db;Direct=True;SID=orcl;Port=1521;User ID=scott;Password=tiger")]
        [InlineData("Devart.Data.Oracle", true, "Server=db;Home=oh;User ID=scott;Password=tiger")]
        public void ConnectionStringFollowsTheProviderAndMode(string provider, bool ociMode, string expected)
        {
            var p = Props(new ConnectionInfo(), provider);
            p.Database = "sales"; p.Filename = "x.db"; p.SID = "orcl"; p.Home = "oh"; p.Port = 1521; p.UseOciMode = ociMode;

            Assert.Equal(expected, p.GetCxString(false));
        }

        [Theory]
        [InlineData("Default", "Server=db;Direct=True;User ID=scott;Password=tiger")]
        [InlineData("SYSDBA", "Server=db;Direct=True;Connect Mode=SYSDBA;User ID=scott;Password=tiger")]
        public void ConnectAsDefaultAddsNoConnectMode(string connectAs, string expected)
        {
            var p = Props(new ConnectionInfo(), "Devart.Data.Oracle");
            // "Default" adds nothing, while any other value adds Connect Mode=value between
            // Direct=True and User ID.
            p.ConnectAs = connectAs;

            Assert.Equal(expected, p.GetCxString(false));
        }

        [Theory]
        [InlineData("Pooling=false")]
        [InlineData(";Pooling=false")]
        public void ExtraOptionsFollowOneSeparator(string extra)
        {
            var p = Props(new ConnectionInfo(), "Devart.Data.Oracle");
            p.ExtraCxOptions = extra;

            // With or without a leading ";", the extra options follow exactly one separator.
            Assert.Equal("Server=db;Direct=True;User ID=scott;Password=tiger;Pooling=false", p.GetCxString(false));
        }

        [Fact]
        public void DescriptionMasksThePassword()
        {
            var cx = new ConnectionInfo();
            // The driver rebuilds the properties from cx alone, so it reads back what Props stored
            // there, with the password shown as five asterisks.
            Props(cx, "Devart.Data.Oracle");

            Assert.Equal("Server=db;Direct=True;User ID=scott;Password=*****", new IQDynamicDriver().GetConnectionDescription(cx));
        }

        [Theory]
        [InlineData("Devart.Data.Oracle", "IQToolkit.Data.OracleClient")]
        [InlineData("Devart.Data.MySql", "IQToolkit.Data.MySqlClient")]
        [InlineData("System.Data.SQLite", "IQToolkit.Data.Sqlite")]
        public void ProviderNameFollowsTheProvider(string provider, string expected)
        {
            // The provider type name is chosen from the connection's provider string.
            Assert.Equal(expected, Props(new ConnectionInfo(), provider).GetProviderName());
        }

        [Fact]
        public void SameConnectionsAreEquivalent()
        {
            var driver = new IQDynamicDriver();
            ConnectionInfo c1 = new ConnectionInfo(), c2 = new ConnectionInfo();
            Props(c1, "Devart.Data.Oracle");
            // Provider strings compare without regard to case, so the upper-cased one is still
            // equivalent, but a different Server makes the connections differ.
            var p2 = Props(c2, "DEVART.DATA.ORACLE");

            Assert.True(driver.AreRepositoriesEquivalent(c1, c2));
            p2.Server = "other";
            Assert.False(driver.AreRepositoriesEquivalent(c1, c2));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EquivalenceComparesOnlyWhatTheModeUses(bool ociMode)
        {
            var driver = new IQDynamicDriver();
            ConnectionInfo c1 = new ConnectionInfo(), c2 = new ConnectionInfo();
            var p1 = Props(c1, "Devart.Data.Oracle");
            var p2 = Props(c2, "Devart.Data.Oracle");
            // In direct mode SID is compared and Home is ignored; in OCI mode it is the reverse. A
            // difference only in the unused field therefore keeps the connections equivalent.
            p1.UseOciMode = p2.UseOciMode = ociMode;

            p2.SID = "orcl";
            Assert.Equal(ociMode, driver.AreRepositoriesEquivalent(c1, c2));
            // SID is cleared so that only Home differs in the second check.
            p2.SID = "";
            p2.Home = "oh";
            Assert.Equal(!ociMode, driver.AreRepositoriesEquivalent(c1, c2));
        }
    }
}
