/*
 * Loads the command table copied next to the test assembly and checks it against the code. The
 * GUID symbol that the Commands element names as its package must equal both GuidList's package
 * string and AlviDorPackage's type GUID. Each field of PkgCmdIDList must match exactly one button
 * under the command set GUID with the field's id, and that button's parent group must exist and
 * itself name a parent.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ValsaZo.AlviDor.Tests
{
    public class CommandTableTests
    {
        private static readonly XNamespace Vsct = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
        /// <summary>
        /// Read once, on first use of the class; a missing or malformed file makes the type
        /// initializer throw, failing every test here.
        /// </summary>
        private static readonly XElement Table = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlviDor.vsct")).Root;

        private static XElement Symbol(string name)
        {
            // Single throws when no GuidSymbol or more than one has the name, so a duplicate
            // symbol name fails the test.
            return Table.Descendants(Vsct + "GuidSymbol").Single(symbol => (string)symbol.Attribute("name") == name);
        }

        private static Guid GuidOf(XElement element)
        {
            // The element's guid attribute holds a symbol name, which is resolved to the symbol's
            // GUID text.
            return new Guid((string)Symbol((string)element.Attribute("guid")).Attribute("value"));
        }

        private static uint IdOf(XElement element)
        {
            var id = Symbol((string)element.Attribute("guid")).Elements(Vsct + "IDSymbol").Single(symbol => (string)symbol.Attribute("name") == (string)element.Attribute("id"));
            // Ids are parsed as hexadecimal, so a value of "0x0100" gives 256.
            return Convert.ToUInt32((string)id.Attribute("value"), 16);
        }

        [Fact]
        public void CommandTableMatchesTheCode()
        {
            var package = new Guid((string)Symbol((string)Table.Element(Vsct + "Commands").Attribute("package")).Attribute("value"));
            Assert.Equal(new Guid(GuidList.AlviDorPkgString), package);
            Assert.Equal(typeof(AlviDorPackage).GUID, package);
            foreach (var command in typeof(PkgCmdIDList).GetFields()) {
                // No matching button gives null, which the next assertion reports by command name;
                // two matching buttons throw instead.
                var button = Table.Descendants(Vsct + "Button").SingleOrDefault(b => GuidOf(b) == GuidList.TORTALIXGrepCmdSet && IdOf(b) == (uint)command.GetValue(null));
                Assert.True(button != null, command.Name + " has no button");
                var parent = button.Element(Vsct + "Parent");
                // The button's Parent names its group by guid and id, and exactly one group may
                // match.
                var group = Table.Descendants(Vsct + "Group").Single(g => GuidOf(g) == GuidOf(parent) && IdOf(g) == IdOf(parent));
                Assert.NotEmpty((string)group.Element(Vsct + "Parent").Attribute("id"));
            }
        }
    }
}
