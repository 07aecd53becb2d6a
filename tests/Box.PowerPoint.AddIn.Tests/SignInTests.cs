using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    [Collection("AddIn")]
    public class SignInTests
    {
        private readonly AddInFixture _fixture;

        public SignInTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void SignInShowsTheUserOnTheRibbon()
        {
            _fixture.SignIn("bob@example.com");

            Assert.Contains("Bob Keller", _fixture.Item("UserName").Label);
            Assert.True(_fixture.Item("OpenFromBox").Shown);
            Assert.True(_fixture.Item("ShareFromBox").Shown);
        }
    }
}
