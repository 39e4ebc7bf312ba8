/*
 * Checks two one-way display converters. Blank device names get a placeholder, a Guid is shown as
 * its lower-case hyphenated text, and ConvertBack throws NotImplementedException for both.
 */
using System;
using System.Globalization;
using Xunit;

namespace AlviVik.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void EmptyStringConverterNamesUnnamedDevicesAndIsOneWay()
        {
            var c = new EmptyStringConverter();
            Assert.Equal("<un-named device>", c.Convert(null, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Equal("<un-named device>", c.Convert("", typeof(string), null, CultureInfo.InvariantCulture));
            // Text of spaces only also counts as unnamed, not just null and empty.
            Assert.Equal("<un-named device>", c.Convert("  ", typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Equal("LORVOFEN-0001", c.Convert("LORVOFEN-0001", typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Throws<NotImplementedException>(() => c.ConvertBack("x", typeof(string), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void GuidConverterGivesTheGuidTextAndIsOneWay()
        {
            var c = new GuidConverter();
            var id = new Guid("00035B03-58E6-07DD-021A-08123A000300");
            // Upper-case hex input comes back lower-case, the form that Guid.ToString gives.
            Assert.Equal("00035b03-58e6-07dd-021a-08123a000300", c.Convert(id, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Throws<NotImplementedException>(() => c.ConvertBack("x", typeof(Guid), null, CultureInfo.InvariantCulture));
        }
    }
}
