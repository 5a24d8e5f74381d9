using Xunit;

namespace Calsafen.B2B.Tests
{
    /// <summary>One test a job of shared/JOBS.md, each driving the phone as a user does.</summary>
    [Collection("phone")]
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheLoginFormWithThePageLinks()
        {
            using var phone = new PhoneSession();
            var screen = phone.Until("BtnGoToAgent");
            Assert.Contains("web (behind) https://shop.example/", screen);
            Assert.Contains("BtnGoRegister: button \"Register\"", screen);
            Assert.Contains("BtnGoToGeneratePassword", screen);
            Assert.Contains("BtnGoToAdmin", screen);
            Assert.DoesNotContain("BtnGoNoCliente", screen);
        }
    }
}
