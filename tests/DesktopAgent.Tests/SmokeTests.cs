using Xunit;

namespace DesktopAgent.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void CountsAWindow()
        {
            using (var client = new TestClient())
            {
                string before = client.Send("UrlHandlerGetInstanceCount")["count"];
                client.CreateWindow();
                var answer = client.Send("UrlHandlerGetInstanceCount");
                Assert.Equal("UrlHandlerGetInstanceCount", answer.Name);
                Assert.Equal(int.Parse(before) + 1, int.Parse(answer["count"]));
            }
        }
    }
}
