/*
 * Checks that indexing a JsonObject on a missing key, a null value or a string value gives "N/A"
 * when cast to string, even two levels deep.
 */
using System.Collections.Generic;
using com.Eldeto.JsonObject;
using Xunit;

namespace Connector.Tests
{
    public class JsonObjectTests
    {
        [Fact]
        public void ChainedLookupOfAMissingKeyANullOrAStringAnswersTheMarker()
        {
            JsonObject record = new JsonObject(new Dictionary<string, object> { { "Oem", null }, { "Id", "1" } });
            Assert.Equal("N/A", (string)record["Status"]["Health"]);
            Assert.Equal("N/A", (string)record["Oem"]["Eldeto"]);
            Assert.Equal("N/A", (string)record["Id"]["Eldeto"]);
        }
    }
}
