// Stand-in for the system device (DD.SysDev.Architecture), a part of the host: a plain device brick whose
// topology the host marks initialized, with the extra-data parameters manager that holds its
// Environment model (States, ApplicativeStates, ProcessParameterModified).
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;

namespace DD.SysDev.Architecture
{
    /// <summary>
    /// The system device.
    /// </summary>
    public interface ISystemDevice
    {
        bool IsTopologyInitialized { get; }
    }

    /// <summary>
    /// A device brick.
    /// </summary>
    public interface IDeviceBrick
    {
        IParametersManagerPort ExtraDataParametersManager { get; }
    }

    /// <summary>
    /// The system device brick.
    /// </summary>
    public class DeviceBrick : Brick, ISystemDevice, IDeviceBrick
    {
        private const string ENVIRONMENT_MODEL =
            "<Model id='Environment'><Configuration id='States'><Configuration id='ApplicativeStates'>" +
            "<Attribute id='ProcessParameterModified' type='Boolean' value='false'/>" +
            "</Configuration></Configuration></Model>";

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceBrick()
        {
            ParametersManagerBrick extraData = new ParametersManagerBrick();
            extraData.LoadModelFromResource(ENVIRONMENT_MODEL, null);
            this.ExtraDataParametersManager = new ParametersManagerPort(extraData, this);
        }

        /// <summary>
        /// Set by the host once the device topology is initialized.
        /// </summary>
        public bool IsTopologyInitialized { get; set; }

        public IParametersManagerPort ExtraDataParametersManager { get; private set; }
    }
}
