/*
 * Checks the XML helpers. Objects are serialized to a detached XElement or a string and read back,
 * and elements are printed without a declaration. DesializeObject is expected to build its
 * XmlSerializer code once per type, however often it is called. The element and attribute readers
 * give default values for missing nodes, a caller-given default where one is passed, and a
 * FormatException for text that is not a number. The XmlReader attribute helpers give false or 0
 * where the XElement readers would give true or throw.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J15_XmlHelperTests
    {
        public class Settings
        {
            public string Name { get; set; }
            public double Value { get; set; }
        }

        [Fact]
        public void J15_Serialize_AndLoadBack()
        {
            var settings = new Settings { Name = "feed", Value = 1.5 };

            var element = settings.SerializeAsXElement();
            // The element comes back detached, so it can be added to another tree without being
            // copied first.
            Assert.Null(element.Parent);
            Assert.Equal("feed", XmlHelper.LoadObject<Settings>(element).Name);
            Assert.Equal(1.5, element.FromXElement<Settings>().Value);
            Assert.Equal("feed", XmlHelper.DesializeObject<Settings>(settings.SerializeAsString()).Name);
            Assert.Equal("<a b=\"1\"><c /></a>", new XElement("a", new XAttribute("b", 1), new XElement("c")).AsString());
            Assert.Null(((object)null).SerializeAsXElement());
        }

        public class Tally
        {
            public int N { get; set; }
        }

        [Fact]
        public void J15_DesializeObject_GeneratesOneSerializerPerType()
        {
            // Three calls with the same type must all work, and must not generate three serializer
            // assemblies.
            for (int i = 0; i < 3; i++)
                Assert.Equal(3, XmlHelper.DesializeObject<Tally>("<Tally><N>3</N></Tally>").N);

            // The XmlSerializer's generated code is loaded in assemblies whose names start with
            // Microsoft.GeneratedCode; exactly one of them may hold the reader for Tally.
            Assert.Equal(1, AppDomain.CurrentDomain.GetAssemblies().Count(a => a.FullName.StartsWith("Microsoft.GeneratedCode")
                && a.GetTypes().Any(t => t.Name == "XmlSerializationReaderTally")));
        }

        [Fact]
        public void J15_Readers_GiveDefaultsForMissingAndFollowXmlRules()
        {
            var root = XElement.Parse("<r on=\"1\" n=\"7\" v=\"abc\" e=\"Friday\"><b>true</b><d>1.5</d><blank> </blank></r>");

            Assert.True(root.ChildBoolValue("b"));
            Assert.False(root.ChildBoolValue("none"));
            Assert.Equal(1.5, root.ChildDoubleValue("d"));
            // A child holding only whitespace gives null rather than a parse error.
            Assert.Null(root.ChildNullableDoubleValue("blank"));
            Assert.Equal(string.Empty, root.ChildStringValue("none"));
            Assert.True(root.AttributeBoolValue("on"));
            Assert.Equal(7, root.AttributeIntValue("n"));
            Assert.Equal(-1, root.AttributeIntValue("none", -1));
            Assert.Null(root.AttributeVersionValue("v"));
            Assert.Equal(DayOfWeek.Friday, root.AttributeEnumValue<DayOfWeek>("e"));
            // A missing enum attribute gives default(DayOfWeek), which is Sunday.
            Assert.Equal(DayOfWeek.Sunday, root.AttributeEnumValue<DayOfWeek>("none"));
            Assert.Throws<FormatException>(() => root.AttributeIntValue("v"));
            Assert.True(XmlHelper.ToBoolean("1"));
            // "1" counts as true, but "yes" gives false.
            Assert.False(XmlHelper.ToBoolean("yes"));

            var reader = root.CreateReader();
            reader.MoveToContent();
            // Through an XmlReader the "1" value of on gives false, and the text "abc" gives 0
            // without throwing.
            Assert.False(reader.GetBoolAttribute("on"));
            Assert.Equal(0, reader.GetIntAttribute("v"));
        }
    }
}
