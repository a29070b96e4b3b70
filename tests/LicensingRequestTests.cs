using System.Collections.Generic;
using Xunit;

namespace Gardalor.Tests
{
    public class LicensingRequestTests
    {
        [Fact]
        public void C2VRequestAnswersTheHaspRefusalAndTheServerGoesOn()
        {
            string request = "{\"Type\":\"C2VRequest\",\"Id\":\"6b0f2f7c-8d1e-4a63-9b1a-0c3e5d7f9a21\"}";

            // Sent twice to show that a refusal leaves the server answering and still in the
            // Licensing state.
            Assert.Equal(new[] { "{\"Error\":\"KeyNotFound\"}" }, TestServer.Send(request));
            Assert.Equal(new[] { "{\"Error\":\"KeyNotFound\"}" }, TestServer.Send(request));
            Assert.Equal(ServerStates.Licensing, ServerContext.GetState());
        }

        [Fact]
        public void AvailableLicenseKeysRequestAnswersAnEmptyListWithNoKeyAttached()
        {
            List<string> lines = TestServer.Send("{\"Type\":\"AvailableLicenseKeysRequest\",\"Id\":\"6b0f2f7c-8d1e-4a63-9b1a-0c3e5d7f9a21\"}");

            // With no keys, the reply is an empty Data array followed by the Done line.
            Assert.Equal(new[] { "{\"Data\":[]}", "{\"Done\":true}" }, lines);
        }
    }
}
