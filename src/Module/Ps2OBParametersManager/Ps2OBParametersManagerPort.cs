using System;
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Model;

namespace Ps2OBParametersManager
{
    /// <summary>
    /// Interface implemented by the Ps2OBParametersManager port.
    /// </summary>
    public interface IPs2OBParametersManagerPort : IParametersManagerPort
    {
        bool InhibateUpdate { get; set; }

        void ResetToFactorySettings();

        bool EnableConsistency();

        bool DisableConsistency();
    }


    /// <summary>
    /// Class implementing the Ps2OBParametersManager port.
    /// </summary>
    public class Ps2OBParametersManagerPort : ParametersManagerPort, IPs2OBParametersManagerPort
    {
        #region IParametersManagerPort Members

        private readonly Ps2OBParametersManagerBrick ps2OBParameterManagerBrick;

        public bool InhibateUpdate
        {
            get { return ps2OBParameterManagerBrick.InhibateUpdate; }
            set { ps2OBParameterManagerBrick.InhibateUpdate = value; }
        }
        #endregion

        #region constructor/destructor members

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="myParametersManagerBrick">Ps2 option board parameters manager brick</param>
        /// <param name="myPortOwner">port owner</param>
        public Ps2OBParametersManagerPort(ParametersManagerBrick myParametersManagerBrick, IArchitectureElement myPortOwner)
            : base(myParametersManagerBrick, myPortOwner)
        {
            this.ps2OBParameterManagerBrick = myParametersManagerBrick as Ps2OBParametersManagerBrick;
        }

        #endregion

        #region reset to factory settings method

        /// <summary>
        /// Reset to factory setting
        /// </summary>
        public void ResetToFactorySettings()
        {
            ps2OBParameterManagerBrick.ResetToFactorySettings();
        }

        #endregion

        #region Consistency methods

        /// <summary>
        /// Convert parameters using internal variable (not registers) into parameters using registers
        /// and emits the procInfo callback for the ATV if PPI mode is disabled
        /// </summary>
        /// <returns>cycle is done or not</returns>
        public bool EnableConsistency()
        {
            return this.ps2OBParameterManagerBrick.EnableConsistency();
        }

        /// <summary>
        /// Convert parameters using registers into parameters using internal variable (not registers)
        /// and emits the procInfo callback for the ATV if PPI mode is enabled
        /// </summary>
        /// <returns>cycle is done or not</returns>
        public bool DisableConsistency()
        {
            return this.ps2OBParameterManagerBrick.DisableConsistency();
        }

        #endregion

    }
}
