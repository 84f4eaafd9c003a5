/*
 * Checks how the plug-in starts the database viewer. The test finds the viewer's folder under the
 * engine's TestStand path, deletes any earlier record, asks the plug-in to view a source, then
 * polls for the record and reads back its arguments. The components folder depends on a
 * developer-build marker file in Bin and on process bitness. An empty source must fail before
 * anything is started.
 */
using System;
using System.IO;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using Xunit;
using static AldeLor.Tests.PluginHost;

namespace AldeLor.Tests
{
    /// <summary>
    /// Job 7: the stand-in viewer under the engine's install folder (the program's folder) records
    /// the arguments it was started with.
    /// </summary>
    public class ViewerTests
    {
        private static string RecordPath(Engine engine, string componentsFolder)
        {
            // The record lies in Tools\DatabaseView under the components folder, so its path
            // changes with the folder the plug-in picks.
            return Path.Combine(engine.GetTestStandPath(TestStandPaths.TestStand), componentsFolder + @"\Tools\DatabaseView\", "DatabaseView.record");
        }

        /// <summary>
        /// Views the source as the host does and gives the arguments the viewer recorded.
        /// </summary>
        private static string[] View(Engine engine, string source, string componentsFolder)
        {
            string record = RecordPath(engine, componentsFolder);
            // Deleting the old record first means a record that exists afterwards can only come
            // from this call.
            File.Delete(record);
            PropertyLoaderContext context = new PropertyLoaderContext { Engine = engine, Operation = Operation.Import, SourceLocation = source };
            PropertyObject options = Plugin.GetPluginSpecificOptions(context);
            // PropertyTableName becomes the -viewtable argument, PROPS here.
            options.SetValString("PropertyTableName", 0, "PROPS");
            Plugin.ViewPropertyLoaderSource(context, options);
            // The viewer runs apart from the test, so the record is polled up to 100 times at 100
            // ms, about ten seconds, and if it never appears ReadAllLines throws.
            for (int i = 0; i < 100 && !File.Exists(record); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllLines(record);
        }

        [Fact]
        public void ViewerGetsTheSourceTableAndEnvironment()
        {
            Engine engine = new Engine { EnvironmentPath = "/station/Station.env" };
            // The /env pair comes last and only when the engine has an environment path; the next
            // test sets none and gets no /env pair.
            Assert.Equal(new[] { "-connectionstring", ConnectionString, "-connectionname", "Property Loader", "-useexisting", "-viewtable", "PROPS", "/env", "/station/Station.env" },
                View(engine, ConnectionString, "Components"));
        }

        [Fact]
        public void DeveloperBuildUsesThe64BitTools()
        {
            Engine engine = new Engine();
            // With this marker present a 64-bit process expects Components_x64 and a 32-bit one
            // Components; the finally block deletes it so the other tests see the plain folder.
            string beacon = Path.Combine(engine.GetTestStandPath(TestStandPaths.TestStand), @"Bin\", "DEV BUILD BEACON (Do not delete or install).txt");
            Directory.CreateDirectory(Path.GetDirectoryName(beacon));
            File.WriteAllText(beacon, "");
            try
            {
                Assert.Equal(new[] { "-connectionstring", "DSN=Loader", "-connectionname", "Property Loader", "-useexisting", "-viewtable", "PROPS" },
                    View(engine, "DSN=Loader", Environment.Is64BitProcess ? "Components_x64" : "Components"));
            }
            finally
            {
                File.Delete(beacon);
            }
        }

        [Fact]
        public void EmptySourceStartsNothing()
        {
            Engine engine = new Engine();
            File.Delete(RecordPath(engine, "Components"));
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => View(engine, "", "Components"));
            Assert.Equal("The connection string is not valid.", error.Message);
            // The half-second wait gives any viewer that was started time to write its record, so
            // an absent file shows that none was started.
            Thread.Sleep(500);
            Assert.False(File.Exists(RecordPath(engine, "Components")));
        }
    }
}
