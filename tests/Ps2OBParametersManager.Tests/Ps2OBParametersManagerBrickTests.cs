/*
 * Drives the parameters-manager brick through its port, as its host does, on the sample files read
 * from the working directory: Ps2OB.model.xml, Ps2OB.config.xml, Ps2OB.pam and Ps2OB.saved.xml.
 * Each test configures the brick with LoadConfiguration and then loads the model through one of
 * three entry points. It reads attributes back by path and checks what the kernel's
 * ServicesManager was told. xUnit builds a new instance for each test, so the kernel, the device
 * and the brick start fresh every time.
 */
using System.IO;
using System.Linq;
using System.Xml;
using ArchitectureLayer.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using Ps2OBInterpreter;
using Xunit;

namespace Ps2OBParametersManager.Tests
{
    /// <summary>
    /// The brick's jobs, driven through its port as its host drives them, on the sample files of examples/Ps2OBHost.
    /// </summary>
    public class Ps2OBParametersManagerBrickTests
    {
        #region constants and members

        private const string MODEL_FILE = "Ps2OB.model.xml";
        /// <summary>
        /// GetAttribute drops everything up to '#' in each segment, so only the ids after the
        /// prefixes count. IOAI1 and OMSK sit in the IO configuration nested under Main.
        /// </summary>
        private const string FDR_STATE = "MDL#Ps2OB|CFG#Main|PRM#FDR_STATE";
        private const string OFFS = "MDL#Ps2OB|CFG#Main|PRM#OFFS";
        private const string MODE = "MDL#Ps2OB|CFG#Main|PRM#MODE";
        private const string IOAI1 = "MDL#Ps2OB|CFG#Main|CFG#IO|PRM#IOAI1";
        private const string OMSK = "MDL#Ps2OB|CFG#Main|CFG#IO|PRM#OMSK";
        /// <summary>
        /// Lives in the system device's extra-data Environment model, not in the brick's own model;
        /// it starts false.
        /// </summary>
        private const string PROCESS_PARAMETER_MODIFIED = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#ProcessParameterModified";
        /// <summary>
        /// The exact line NotifyEvent stores: event name, ": ", then the event XML.
        /// </summary>
        private const string ON_PARAMETER_CHANGED = "OnParameterChanged: <OnParameterChanged/>";

        private readonly Kernel kernel = new Kernel("Domain");
        private readonly DeviceBrick systemDevice = new DeviceBrick();
        private readonly InterpreterKeepingBrick brick = new InterpreterKeepingBrick();

        public Ps2OBParametersManagerBrickTests()
        {
            // The tests expect the brick to find the system device at this path, so
            // IsTopologyInitialized and ProcessParameterModified only take effect through this
            // registration.
            this.kernel.ElementsProvider.Register("Domain#SystemDeviceModule#SystemDeviceModule.DD.SystemDevice", this.systemDevice);
            // Set before any lifecycle call, so errors and events land in this kernel's
            // Notifications.
            this.brick.Kernel = this.kernel;
        }

        #endregion

        #region jobs

        [Fact]
        public void Configure_ReadsTheBoardFilesAndCreatesThePort()
        {
            this.Configure("<Config><AdditionalDataTypesFolder folder='Types'/><AdditionalOperationsFolder folder='Operations'/>" +
                "<FilesEncoders encoderConfigurationFile='Encoders.xml'/><Ps2PamDll file='Ps2Pam.dll'/><Ps2PamFile file='Ps2OB.pam'/></Config>");
            this.brick.LoadModelsFromFiles(new[] { MODEL_FILE }, null);

            Assert.IsType<Ps2OBParametersManagerPort>(this.brick.Port);
            Assert.Empty(this.kernel.ServicesManager.Notifications);
            // Without board files OFFS stays "0" (see 1055), so this -5 comes from the board's
            // default.
            Assert.Equal("-5", this.Text(OFFS));
        }

        [Theory]
        [InlineData("<Config><Ps2PamFile file='Ps2OB.pam'/></Config>", "ERR_ERROR: Ps2 OB files path should be defined")]
        [InlineData("<Config><Ps2PamDll file='Missing.dll'/><Ps2PamFile file='Ps2OB.pam'/></Config>", "ERR_ERROR: Ps2 OB dll file should be defined and exists")]
        public void StartTheBoard_TellsTheKernelWhatIsMissing(string configuration, string error)
        {
            // The first configuration names no Ps2PamDll; the second names a dll that isn't on
            // disk, so the interpreter's File.Exists check fails.
            this.Configure(configuration);
            // The saved value -20 is still applied to the model, and Release still runs, with the
            // board never started.
            this.Load(0, File.ReadAllText("Ps2OB.saved.xml"));
            this.brick.Release();

            // Exactly one line, the error; the saved values raise no OnParameterChanged event.
            Assert.Equal(new[] { error }, this.kernel.ServicesManager.Notifications);
            Assert.Equal("-20", this.Text(OFFS));
            Assert.True(this.brick.Released);
        }

        [Fact]
        public void ResetAndConsistency_WithoutBoardFiles_LeaveTheModelAsItIs()
        {
            this.Configure("<Config><Ps2PamFile file='Ps2OB.pam'/></Config>");
            this.brick.LoadModelsFromFiles(new[] { MODEL_FILE }, null);
            this.Port.ResetToFactorySettings();

            // A started board answers true to its first DisableConsistency (1138); here both calls
            // give false.
            Assert.False(this.Port.EnableConsistency());
            Assert.False(this.Port.DisableConsistency());
            Assert.Equal("0", this.Text(OFFS));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void LoadFactoryConfiguration_ReadsEveryParameterFromTheBoard(int loadCall)
        {
            this.Configure();
            this.systemDevice.IsTopologyInitialized = true;
            // Rows 0, 1 and 2 cover the three load entry points.
            this.Load(loadCall, null);

            // The factory value, min and max come from the PAM file. ModifiedFS is False because
            // the value equals the factory value.
            Assert.Equal(new[] { "-5", "-5", "-100", "100", "False" }, new[] { "Value", "FactoryValue", "MinValue", "MaxValue", "ModifiedFS" }.Select(attribute => this.Text(OFFS, attribute)));
            Assert.Equal(new[] { "1", "1" }, new[] { this.Text(MODE), this.Text(MODE, "FactoryValue") });
            // A min/max pair prints as "0..2", followed by the three labels; a bitmap such as OMSK
            // lists only its labels.
            Assert.Equal(new[] { "0..2", "Off", "Local", "Remote" }, this.AllowedValues(MODE));
            Assert.Equal(new[] { "Out1", "Out2", "Out3" }, this.AllowedValues(OMSK));
            Assert.False(this.Attribute(FDR_STATE).Range.CheckRangeEnabled);
            Assert.Empty(this.kernel.ServicesManager.Notifications);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void RestoreSavedConfiguration_WritesTheSavedValuesToTheBoard(int loadCall)
        {
            this.Configure();
            this.Load(loadCall, File.ReadAllText("Ps2OB.saved.xml"));
            // Values written while updates are inhibited are refreshed only when it is turned off
            // (see 1125-1130).
            this.Port.InhibateUpdate = false;

            // The saved -20 differs from the factory -5, so ModifiedFS turns True.
            Assert.Equal(new[] { "-20", "True" }, new[] { this.Text(OFFS), this.Text(OFFS, "ModifiedFS") });
            Assert.Equal("2", this.Text(MODE));
            Assert.Equal("False", this.Text(IOAI1, "ModifiedFS"));
        }

        [Fact]
        public void ChangeValue_WritesToTheBoardAndSignalsTheChange()
        {
            this.Configure();
            this.Load(0, File.ReadAllText("Ps2OB.saved.xml"));
            // Set after loading, so restoring the saved values raises no event before the changes
            // below.
            this.systemDevice.IsTopologyInitialized = true;
            Assert.False(this.brick.IsDataSetModified);

            this.Attribute(IOAI1).ChangeFromString(this, "500");
            this.Attribute(OFFS).ChangeFromString(this, "-30");

            Assert.Equal(new[] { "500", "True" }, new[] { this.Text(IOAI1), this.Text(IOAI1, "ModifiedFS") });
            Assert.Equal("-30", this.Text(OFFS));
            Assert.True(this.brick.IsDataSetModified);
            // Two changes produce a single event.
            Assert.Equal(new[] { ON_PARAMETER_CHANGED }, this.kernel.ServicesManager.Notifications);
            // Contrast 1174: after a factory-only load this flag stays False even in a signalled
            // row.
            Assert.Equal("True", this.systemDevice.ExtraDataParametersManager.GetAttribute(PROCESS_PARAMETER_MODIFIED).AsString());
        }

        [Fact]
        public void ResetToFactorySettings_ReadsTheFactoryValuesBack()
        {
            this.LoadFactoryConfiguration();
            this.Attribute(OFFS).ChangeFromString(this, "-30");

            // Reads the factory values back from the board, so the value returns to -5 and
            // ModifiedFS to False.
            this.Port.ResetToFactorySettings();

            Assert.Equal(new[] { "-5", "False" }, new[] { this.Text(OFFS), this.Text(OFFS, "ModifiedFS") });
        }

        [Fact]
        public void InhibitUpdates_WritesWithoutRefreshingUntilTurnedOff()
        {
            this.LoadFactoryConfiguration();

            this.Port.InhibateUpdate = true;
            this.Attribute(OFFS).ChangeFromString(this, "-30");
            Assert.Equal("False", this.Text(OFFS, "ModifiedFS"));

            this.Port.InhibateUpdate = false;
            Assert.Equal(new[] { "-30", "True" }, new[] { this.Text(OFFS), this.Text(OFFS, "ModifiedFS") });
        }

        [Fact]
        public void Consistency_ReturnsTheBoardsAnswer()
        {
            this.LoadFactoryConfiguration();

            // Follows the interpreter's flag, which starts enabled: the first disable gives true,
            // the second false, and enabling again gives true.
            Assert.True(this.Port.DisableConsistency());
            Assert.False(this.Port.DisableConsistency());
            Assert.True(this.Port.EnableConsistency());
        }

        [Fact]
        public void Release_FinalizesThePamAndStopsFollowingValues()
        {
            this.LoadFactoryConfiguration();
            IExtendedAttribute value = this.Attribute(OFFS);

            this.brick.Release();
            // The model still accepts the value; 1155 shows it kept.
            value.ChangeFromString(this, "7");

            uint boardValue = 0;
            // FinalizePam cleared the registers, so reading address 12 fails.
            Assert.False(this.brick.Interpreter.read_value32(ref boardValue, 12));
            Assert.True(this.brick.Released);
            Assert.Equal("7", value.AsString());
        }

        #endregion

        #region rules of a value change

        [Theory]
        [InlineData(MODE, true, true)]
        [InlineData(OFFS, true, false)]
        [InlineData(IOAI1, false, false)]
        public void ChangeValue_SignalsOnlyPersistedChangesOnceTheTopologyIsUp(string parameter, bool topologyInitialized, bool signalled)
        {
            this.LoadFactoryConfiguration();
            this.systemDevice.IsTopologyInitialized = topologyInitialized;

            // The same "2" is written in every row; only MODE, with the topology up, is signalled.
            this.Attribute(parameter).ChangeFromString(this, "2");

            Assert.Equal(signalled, this.kernel.ServicesManager.Notifications.Contains(ON_PARAMETER_CHANGED));
            Assert.Equal("False", this.systemDevice.ExtraDataParametersManager.GetAttribute(PROCESS_PARAMETER_MODIFIED).AsString());
        }

        #endregion

        #region helpers

        private IPs2OBParametersManagerPort Port
        {
            // The brick's Port is typed IParametersManagerPort; the cast reaches the extended
            // members such as ResetToFactorySettings and InhibateUpdate.
            get { return (IPs2OBParametersManagerPort)this.brick.Port; }
        }

        private void Configure(string configuration = null)
        {
            XmlDocument document = new XmlDocument();
            // A null configuration means the default configuration file.
            if (configuration == null)
            {
                document.Load("Ps2OB.config.xml");
            }
            else
            {
                document.LoadXml(configuration);
            }

            this.brick.LoadConfiguration(document);
        }

        private void Load(int loadCall, string dataBuffer)
        {
            switch (loadCall)
            {
                case 0:
                    // A data buffer is wrapped in a one-element list so it pairs with the model at
                    // index 0.
                    this.brick.LoadModelsFromFiles(new[] { MODEL_FILE }, dataBuffer == null ? null : new[] { dataBuffer });
                    break;
                case 1:
                    this.brick.LoadModelFromResource(File.ReadAllText(MODEL_FILE), dataBuffer);
                    break;
                default:
                    this.brick.LoadModelFromResource("Ps2OB", MODEL_FILE, dataBuffer);
                    break;
            }
        }

        private void LoadFactoryConfiguration()
        {
            this.Configure();
            this.Load(0, null);
        }

        private IExtendedAttribute Attribute(string parameter, string attribute = "Value")
        {
            // For example, OFFS with the default attribute gives
            // "MDL#Ps2OB|CFG#Main|PRM#OFFS|ATB#Value".
            return this.Port.GetAttribute(parameter + "|ATB#" + attribute);
        }

        private string Text(string parameter, string attribute = "Value")
        {
            // ModifiedFS is a property of the Value attribute, not an attribute of the parameter,
            // so it is read through GetProperty.
            return attribute == "ModifiedFS" ? this.Attribute(parameter).GetProperty(attribute).AsString() : this.Attribute(parameter, attribute).AsString();
        }

        private string[] AllowedValues(string parameter)
        {
            // Each range prints through ToString: a single value alone, an interval as min..max.
            return this.Attribute(parameter).Range.AllowedValues.Select(range => range.ToString()).ToArray();
        }

        /// <summary>
        /// The brick, keeping the interpreter it creates so that a test can ask the board.
        /// </summary>
        private class InterpreterKeepingBrick : Ps2OBParametersManagerBrick
        {
            /// <summary>
            /// Set each time the brick asks for its interpreter, so a test can read the board's
            /// registers directly.
            /// </summary>
            public IPs2OBInterpreter Interpreter;

            protected override IPs2OBInterpreter Instantiateps2OBInterpreter()
            {
                // Delegates to the base so the brick still runs with the interpreter it would
                // otherwise create.
                this.Interpreter = base.Instantiateps2OBInterpreter();
                return this.Interpreter;
            }
        }

        #endregion
    }
}
