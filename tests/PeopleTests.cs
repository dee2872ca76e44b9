using Mediatheque.Entity;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// Users, profiles and the agencies and services of beneficiaries. Their loaders name a WPF
    /// MessageBox, which Mono can't load, so only what runs without them is tested here.
    /// </summary>
    public class PeopleTests
    {
        public PeopleTests()
        {
            TestDatabase.Ensure();
        }

        /// <summary>After a reset the caches are empty: replace leaves them to the next get.</summary>
        [Fact]
        public void ReplaceAfterResetLeavesTheCacheToTheNextGet()
        {
            Service.reset();
            Agency.reset();
            Profile.reset();
            Mode.reset();

            Service.replace("1");
            Agency.replace("1");
            Profile.replace("1");
            Mode.replace("1");

            Assert.Equal("media", Mode.get("1").code);
        }
    }
}
