/*
 * Checks the two voice upgrade jobs on folders in the test's sandbox. Voice is the voice path, and
 * Voice + "B46" is the folder beside it. The move job must empty the voice folder into B46. The
 * restore job must copy profile folders from B46 into Voice/Users, skipping and logging the
 * others. Both jobs must log and change nothing when their source folder is missing.
 */
using System.IO;
using Xunit;

namespace iswihelp.Tests
{
    public class VoiceTests : JobTest
    {
        private string Voice { get { return Path.Combine(Temp, "Voice"); } }

        /// <summary>
        /// Makes parent/name holding one file whose content is the folder name, so a test can tell
        /// which profile a copied file came from.
        /// </summary>
        private void Profile(string parent, string name, string file)
        {
            Directory.CreateDirectory(Path.Combine(parent, name));
            File.WriteAllText(Path.Combine(parent, name, file), name);
        }

        [Fact]
        public void MoveVoicetreeBeforeUpgrade6_MovesEveryFolderIntoB46()
        {
            Profile(Voice, "+4930123", "greeting.wav");
            Profile(Voice, "Prompts", "welcome.wav");

            // The voice path is given with a trailing backslash, and the moved folders are still
            // expected under Voice + "B46".
            Run("function=MoveVoicetreeBeforeUpgrade6", "voicepath=" + Voice + "\\");

            Assert.Empty(Directory.GetDirectories(Voice));
            Assert.True(File.Exists(Path.Combine(Voice + "B46", "+4930123", "greeting.wav")));
            Assert.True(File.Exists(Path.Combine(Voice + "B46", "Prompts", "welcome.wav")));
        }

        [Fact]
        public void RestoreVoiceUserAfterUpgrade6_CopiesUserProfilesOnly()
        {
            Directory.CreateDirectory(Voice);
            Profile(Voice + "B46", "+4930123", "greeting.wav");
            Profile(Voice + "B46", "100", "settings.xml");
            // Per the asserts below, "+4930123" and "100" must be taken as user profiles and
            // "Prompts2" must not.
            Profile(Voice + "B46", "Prompts2", "welcome.wav");

            string log = Run("function=RestoreVoiceUserAfterUpgrade6", "voicepath=" + Voice);

            Assert.Equal("+4930123", File.ReadAllText(Path.Combine(Voice, "Users", "+4930123", "greeting.wav")));
            Assert.Equal("100", File.ReadAllText(Path.Combine(Voice, "Users", "100", "settings.xml")));
            Assert.False(Directory.Exists(Path.Combine(Voice, "Users", "Prompts2")));
            Assert.Contains("Prompts2' is not an users profile", log);

            // A second restore copies what is new and keeps the files that are there.
            File.WriteAllText(Path.Combine(Voice, "Users", "100", "settings.xml"), "kept");
            File.WriteAllText(Path.Combine(Voice + "B46", "+4930123", "name.wav"), "new");
            Run("function=RestoreVoiceUserAfterUpgrade6", "voicepath=" + Voice);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Voice, "Users", "100", "settings.xml")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Voice, "Users", "+4930123", "name.wav")));
        }

        [Fact]
        public void MissingVoicePathOrB46_ChangesNothing()
        {
            // In the first call Voice does not exist yet. Before the second call Voice is created,
            // but Voice + "B46" is not.
            Assert.Contains("voicepath does not exist", Run("function=MoveVoicetreeBeforeUpgrade6", "voicepath=" + Voice));
            Assert.False(Directory.Exists(Voice + "B46"));

            Directory.CreateDirectory(Voice);
            Assert.Contains("voicepath b46 does not exist", Run("function=RestoreVoiceUserAfterUpgrade6", "voicepath=" + Voice));
            Assert.False(Directory.Exists(Path.Combine(Voice, "Users")));
        }
    }
}
