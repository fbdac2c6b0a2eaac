/*
 * Checks Preferences against preferences.xml in APZ_DIRECTORY, using keys under test.j6 that the
 * tests remove either first or last. Set writes a preference element with name and value
 * attributes. The typed Get overloads store their default when the key is missing or cannot be
 * parsed, and otherwise return the stored value.
 */
using System.Linq;
using System.Xml.Linq;
using SelsaNix.Utils;
using Xunit;

namespace SelsaNix.Tests
{
    // User preferences kept in preferences.xml in the data folder.
    public class PreferencesTests
    {
        [Fact]
        public void SetValueIsReadBackFromPreferencesXmlAndRemoved()
        {
            Preferences.Set("test.j6.color", "blue");

            Assert.Equal("blue", Preferences.Get("test.j6.color"));
            // Each preference is a preference element under the root, with name and value
            // attributes.
            XElement stored = XDocument.Load(Preferences.APZ_DIRECTORY + "preferences.xml").Root.Elements("preference")
                .Single(e => (string)e.Attribute("name") == "test.j6.color");
            Assert.Equal("blue", (string)stored.Attribute("value"));

            Preferences.Remove("test.j6.color");
            Assert.Null(Preferences.Get("test.j6.color"));
        }

        [Fact]
        public void DefaultsAreStoredAndAStoredValueWins()
        {
            Preferences.Remove("test.j6.flag");
            Preferences.Remove("test.j6.count");
            Preferences.Remove("test.j6.text");

            Assert.True(Preferences.Get("test.j6.flag", true));
            // The default is stored as text, so a bool default reads back as True.
            Assert.Equal("True", Preferences.Get("test.j6.flag"));
            // Once a value is stored, it wins over a different default.
            Assert.True(Preferences.Get("test.j6.flag", false));

            Assert.Equal(7, Preferences.Get("test.j6.count", 7));
            Preferences.Set("test.j6.count", "12");
            Assert.Equal(12, Preferences.Get("test.j6.count", 7));

            Assert.Equal("plain", Preferences.Get("test.j6.text", "plain"));
            // The string overload stores its default too, so the one-argument Get now finds it.
            Assert.Equal("plain", Preferences.Get("test.j6.text"));
            Preferences.Set("test.j6.text", "chosen");
            Assert.Equal("chosen", Preferences.Get("test.j6.text", "plain"));
        }

        [Fact]
        public void UnparsableValueGivesTheDefaultAndIsReplaced()
        {
            Preferences.Set("test.j6.bad", "many");

            // many cannot be parsed as an int, so the default 3 is returned and written in its
            // place.
            Assert.Equal(3, Preferences.Get("test.j6.bad", 3));
            Assert.Equal("3", Preferences.Get("test.j6.bad"));
        }
    }
}
