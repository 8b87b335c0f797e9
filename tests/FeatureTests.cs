/*
 * Checks the feature and IIS jobs against the copied Windows folder of the test's sandbox. Each
 * test runs a job through JobTest.Run, then reads what it left: the features.txt file in that
 * folder, or the isapiCgiRestriction entries of its applicationHost.config. Features runs a job
 * and returns the file's lines in order, so the asserts check the order as well as the names.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace iswihelp.Tests
{
    public class FeatureTests : JobTest
    {
        private string FeaturesFile { get { return Path.Combine(Windows, "features.txt"); } }

        private string[] Features(params string[] pairs)
        {
            Run(pairs);
            return File.ReadAllLines(FeaturesFile);
        }

        [Fact]
        public void InstallQWave_EnablesQWave()
        {
            Assert.Equal(new[] { "QWAVE" }, Features("function=InstallQWave"));
        }

        [Fact]
        public void InstallFeature_EnablesTheNamedFeatureOnly()
        {
            // An empty featurename must leave features.txt unwritten. The second run then shows
            // that only the named feature is listed.
            Run("function=InstallFeature", "featurename=");
            Assert.False(File.Exists(FeaturesFile));

            Assert.Equal(new[] { "TelnetClient" }, Features("function=InstallFeature", "featurename=TelnetClient"));
        }

        [Fact]
        public void InstallSnmp_EnablesSnmpAndItsTools()
        {
            Assert.Equal(new[] { "SNMP", "RSAT", "ServerManager-Core-RSAT-Feature-Tools", "Server-RSAT-SNMP" }, Features("function=InstallSnmp"));
        }

        [Fact]
        public void InstallIIS_EnablesTheServerFeatures()
        {
            string[] features = Features("function=InstallIIS");

            // Only the first four features and the last one are fixed, so the features between
            // them may change without failing the test.
            Assert.Equal(new[] { "NetFx4", "NetFx4Extended-ASPNET45", "NetFx4ServerFeatures", "IIS-WebServerRole" }, features.Take(4));
            Assert.Equal("IIS-LegacyScripts", features.Last());
        }

        private string[] Allowed()
        {
            XmlDocument config = new XmlDocument();
            config.Load(AppHostConfig);
            return config.SelectNodes("//isapiCgiRestriction/add").Cast<XmlElement>().Select(e => e.GetAttribute("allowed")).ToArray();
        }

        [Fact]
        public void EnableNet4_AllowsAspNet4()
        {
            Run("function=EnableNet4");
            // Both isapiCgiRestriction entries of the copied config must read allowed="true" after
            // the job.
            Assert.Equal(new[] { "true", "true" }, Allowed());
        }

        [Fact]
        public void EnableNet4_AllowsTheEntryThatIsThere()
        {
            XmlDocument config = new XmlDocument();
            config.Load(AppHostConfig);
            XmlNodeList entries = config.SelectNodes("//isapiCgiRestriction/add");
            ((XmlElement)entries[0]).RemoveAttribute("allowed");
            entries[1].ParentNode.RemoveChild(entries[1]);
            config.Save(AppHostConfig);

            Run("function=EnableNet4");
            Assert.Equal(new[] { "true" }, Allowed());
        }

        [Fact]
        public void EnableNet4AppCmd_RegistersAndAllowsAspNet4()
        {
            string log = Run("function=EnableNet4AppCmd");

            // The log must show aspnet_regiis runs from both the Framework64 and the Framework
            // folders; the two spaces before -iru are part of the expected text.
            Assert.Contains("Framework64/v4.0.30319/aspnet_regiis.exe  -iru", log);
            Assert.Contains("Framework/v4.0.30319/aspnet_regiis.exe  -iru", log);
            Assert.Equal(new[] { "true", "true" }, Allowed());
        }
    }
}
