/*
 * Checks that FromJson keeps escaped quotes, newlines and non-ASCII text intact, and gives null
 * for malformed JSON, plain text and a JSON array.
 */
using Xunit;

namespace galrador.Tests
{
    public class AgentEventTests
    {
        [Fact]
        public void FromJson_KeepsNonAsciiTextAndQuotes()
        {
            AgentEvent evt = AgentEvent.FromJson("{\"type\":\"assistant\",\"content\":\"Grüße \\\"ünïcode\\\" ✓\\nnext\"}");

            Assert.Equal("assistant", evt.type);
            Assert.Equal("Grüße \"ünïcode\" ✓\nnext", evt.content);
        }

        /// <summary>
        /// The first case lacks the comma between the two members.
        /// </summary>
        [Theory]
        [InlineData("{\"type\":\"assistant\" \"content\":\"x\"}")]
        [InlineData("not json")]
        [InlineData("[\"assistant\"]")]
        public void FromJson_NotAnEventObject_GivesNull(string json)
        {
            Assert.Null(AgentEvent.FromJson(json));
        }
    }
}
