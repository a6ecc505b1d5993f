/*
 * Checks the menu the add-on gives the host: BetterPicture alone at the root, then its three
 * entries, the settings submenu, and Back, comparing the last menu printed each time.
 */
using Xunit;

namespace BetterPictureAddon.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// The output keeps every menu printed so far; the text from the last "[menu]" line onward
        /// is the menu now shown.
        /// </summary>
        private static string LastMenu(string output) => output.Substring(output.LastIndexOf("[menu]\n", StringComparison.Ordinal));

        [Fact]
        public void HostWalksTheMenuFromRootToSettingsAndBack()
        {
            using var session = new HostSession();
            // The add-on's data folder already exists once the session has started it.
            Assert.True(Directory.Exists(session.Addon.AddonDataPath));
            Assert.Equal("[menu]\n  1. BetterPicture\n", LastMenu(session.Output));

            session.Host.Execute("1");
            Assert.Equal("[menu]\n  1. Start Photo Mode\n  2. Gallery\n  3. Settings\n", LastMenu(session.Output));
            session.Host.Execute("3");
            Assert.Equal("[menu]\n  1. General Settings\n  2. HDR Settings\n  3. < Back\n", LastMenu(session.Output));
            session.Host.Execute("3");
            Assert.Equal("[menu]\n  1. Start Photo Mode\n  2. Gallery\n  3. Settings\n", LastMenu(session.Output));
        }
    }
}
