using System.Collections.Generic;
using Xunit;

namespace Gardalor.Tests
{
    public class ServerCoreTests
    {
        [Fact]
        public void UnknownRequestTypeGetsAnErrorLine()
        {
            List<string> lines = TestServer.Send("{\"Type\":\"NoSuchRequest\",\"Id\":\"6b0f2f7c-8d1e-4a63-9b1a-0c3e5d7f9a21\"}");

            // An unknown type gets one Error line and no Done line.
            Assert.Equal(new[] { "{\"Error\":\"Unknown request type: NoSuchRequest\"}" }, lines);
        }
    }
}
