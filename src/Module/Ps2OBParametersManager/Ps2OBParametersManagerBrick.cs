/*
 * Keeps a parameters-manager model in step with a PS2 option-board interpreter that is addressed
 * by each parameter's mbAddress. Configuration supplies the PAM dll and PAM file paths, and
 * Initializing uses them to create the interpreter and initialize the PAM. After a model load,
 * Pretreatments indexes every parameter's Value attribute and subscribes to its changes. It then
 * either pushes the loaded values into the interpreter or resets to factory settings. A value
 * change is written to the interpreter and, unless updates are inhibited, every parameter is
 * re-read from it. Releasing finalizes the PAM, unsubscribes the handlers and clears the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
//
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using Ps2OBInterpreter;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Ranges;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Model;
using ATV71Dtm.Services.Common.ParametersManagerTools;
using ParametersManager.Valorizations.Configurations;

namespace Ps2OBParametersManager
{
    /// <summary>
    /// Ps2 option board parameters manager
    /// </summary>
    public class Ps2OBParametersManagerBrick : RsxParametersManagerBrick
    {
        #region constants

        /// <summary>
        /// Format string whose {0} receives Kernel.DomainId in Pretreatments, giving the element
        /// path used to look up the system device brick.
        /// </summary>
        private const string SYSTEM_BRICK_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.DD.SystemDevice";

        /// <summary>
        /// Payload sent with the "OnParameterChanged" event by NotifyToFDTOnParameterChanged.
        /// </summary>
        private const string ON_PARAMETER_CHANGED_ROOT = "<OnParameterChanged/>";

        #endregion

        #region members

        /// <summary>
        /// Maps mnemonic to parameter and is filled in Pretreatments. When two parameters share a
        /// mnemonic, only the first one met is kept. On configuration loading, only these entries
        /// are pushed to the interpreter.
        /// </summary>
        private readonly Dictionary<string, IParameter> dicoParamByMnemo = new Dictionary<string, IParameter>();

        /// <summary>
        /// Stays null until Initializing creates it, and whenever either PAM path is missing.
        /// Releasing sets it back to null.
        /// </summary>
        private IPs2OBInterpreter ps2OBInterpreter;

        /// <summary>
        /// Both paths are read from the Ps2PamDll and Ps2PamFile config nodes. Initializing creates
        /// the interpreter only when both are non-empty.
        /// </summary>
        private string ps2PamDllPath;
        private string ps2PamFilePath;

        /// <summary>
        /// Compared against parameter.Id, not the mnemonic. Pretreatments turns off the range check
        /// of the Value attribute for each Id listed here.
        /// </summary>
        private List<string> readonlyParams = new List<string>()
        {
            "FDR_STATE",
        };

        /// <summary>
        /// Maps each Value attribute that has ParameterValueHasChanged attached to its mnemonic.
        /// The keys serve as the subscription set: Pretreatments checks them to avoid attaching
        /// twice, and Releasing walks them to detach.
        /// </summary>
        private readonly Dictionary<IAttribute, string> dicoParamMnemoByAttValue = new Dictionary<IAttribute, string>();
        /// <summary>
        /// Shares the base flag bInhibateAttributeValueChangedEvent. While true,
        /// ParameterValueHasChanged skips its full re-read of all parameters.
        /// </summary>
        public bool InhibateUpdate
        {
            get { return this.bInhibateAttributeValueChangedEvent; }
            set 
            { 
                this.bInhibateAttributeValueChangedEvent = value;
                // Clearing the flag re-reads every parameter at once, so changes made while
                // updates were inhibited become visible in the model.
                if (!bInhibateAttributeValueChangedEvent)
                {
                    UpdateParameters();
                }
            }
        }

        /// <summary>
        /// Starts true. Initializing sets it false when a PAM path is missing or InitializePam
        /// fails, and each load method then skips Pretreatments, so no value handlers get attached.
        /// </summary>
        private bool pamInitialized = true;

        /// <summary>
        /// Flag : true when pretreatments are being operated.
        /// </summary>
        private bool isInPretreatmentsMode;


        /// <summary>
        /// Resolved lazily in Pretreatments. ParameterValueHasChanged uses it to test
        /// IsTopologyInitialized and to reach the extra-data parameters manager.
        /// </summary>
        private ISystemDevice systemDevice;

        /// <summary>
        /// flag tell model is an extra data (used for notify modified parameter)
        /// </summary>
        private bool isLoadingBackup;

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public Ps2OBParametersManagerBrick()
        {
            // Schema files for the modules configuration and for this manager's configuration,
            // given as relative paths.
            this.configSchemas = new List<string>();
            this.configSchemas.Add(@".\data\Schemas\CommonFmk\ArchitectureLayer\modules.config.xsd");
            this.configSchemas.Add(@".\data\Schemas\DtmFmk\DeviceDomain\Ps2ParametersManager\CD.PS2PM.Config.xsd");
            // Goes through the property setter, so it also runs UpdateParameters over whatever
            // models exist at this point.
            this.InhibateUpdate = false;
        }

        #endregion

        #region Parameters manager Configuration
        /// <summary>
        /// Loads the configuration.
        /// </summary>
        /// <param name="configDocument">The config document.</param>
        protected override void DoLoadConfiguration(System.Xml.XmlDocument configDocument)
        {
            // Each optional node below only sets its field when present. An absent node leaves the
            // previous value in place.
            System.Xml.XmlNode dataTypesFolderNode = configDocument.DocumentElement.SelectSingleNode("AdditionalDataTypesFolder");
            if (dataTypesFolderNode != null)
            {
                this.dataTypesFolder = dataTypesFolderNode.Attributes["folder"].Value;
            }

            System.Xml.XmlNode operationsFolderNode = configDocument.DocumentElement.SelectSingleNode("AdditionalOperationsFolder");
            if (operationsFolderNode != null)
            {
                this.operationsFolder = operationsFolderNode.Attributes["folder"].Value;
            }

            System.Xml.XmlNode FilesEncoderNode = configDocument.DocumentElement.SelectSingleNode("FilesEncoders");
            if (FilesEncoderNode != null)
            {
                this.encoderConfigFile = FilesEncoderNode.Attributes["encoderConfigurationFile"].Value;
            }

            // The port is created here, so it exists only once a configuration has been loaded.
            // This brick is passed as both the brick and the port owner.
            this.parameterManagerPort = new Ps2OBParametersManagerPort(this, this);

            // The PAM dll and file paths are only stored here. Initializing consumes them.
            System.Xml.XmlNode ps2PamDllPathNode = configDocument.DocumentElement.SelectSingleNode("Ps2PamDll");
            if (ps2PamDllPathNode != null)
            {
                ps2PamDllPath = ps2PamDllPathNode.Attributes["file"].Value;
            }

            System.Xml.XmlNode ps2PamFilePathNode = configDocument.DocumentElement.SelectSingleNode("Ps2PamFile");
            if (ps2PamFilePathNode != null)
            {
                ps2PamFilePath = ps2PamFilePathNode.Attributes["file"].Value;
            }
        }

        #endregion

        #region ParametersManagerBrick Members

        /// <summary>
        /// Load models from files.
        /// </summary>
        /// <param name="modelFilePathsList">List of file paths.</param>
        /// <param name="modelDataBuffersList">List of buffers containing extra data.</param>
        public override void LoadModelsFromFiles(IList<string> modelFilePathsList, IList<string> modelDataBuffersList)
        {
            // Stays true through the base load and Pretreatments, so NotifyToFDTOnParameterChanged
            // sends nothing for the value changes they trigger.
            this.isLoadingBackup = true;

            base.LoadModelsFromFiles(modelFilePathsList, modelDataBuffersList);

            bool bConfLoading = false;

            // Any non-empty list of extra-data buffers counts as configuration loading, and the
            // model values are then written to the interpreter. A null or empty list leads to a
            // factory reset instead.
            if ((modelDataBuffersList != null) && (modelDataBuffersList.Count != 0))
            {
                bConfLoading = true;
            }

            this.InitializeMembers();

            // When the PAM failed to initialize, no indexing, subscription, value push or factory
            // reset happens.
            if (this.pamInitialized == true)
            {
                this.Pretreatments(bConfLoading);
            }

            this.isLoadingBackup = false;
        }

        /// <summary>
        /// Load model from a resource
        /// </summary>
        /// <param name="modelBuffer">buffer containning the model</param>
        /// <param name="modelDataBuffer">buffer containning extra datas belonging to the model</param>
        public override void LoadModelFromResource(string modelBuffer, string modelDataBuffer)
        {
            this.isLoadingBackup = true;

            base.LoadModelFromResource(modelBuffer, modelDataBuffer);


            bool bConfLoading = false;

            // Unlike the list overload, any non-null buffer counts as configuration loading,
            // including an empty string. Only null selects the factory reset.
            if (modelDataBuffer != null)
            {
                bConfLoading = true;
            }


            this.InitializeMembers();

            if (this.pamInitialized == true)
            {
                this.Pretreatments(bConfLoading);
            }

            this.isLoadingBackup = false;
        }

        /// <summary>
        /// Load model from a resource.
        /// </summary>
        /// <param name="moduleId">Id of the module concerned buy the model.</param>
        /// <param name="modelBufferFilePath">Path of the file containing the model.</param>
        /// <param name="modelDataBuffer">Data contained in the model.</param>
        public override void LoadModelFromResource(string moduleId, string modelBufferFilePath, string modelDataBuffer)
        {
            // Same sequence as the other loaders: suppress notifications, load through the base,
            // then run pretreatments if the PAM is ready.
            this.isLoadingBackup = true;

            base.LoadModelFromResource(moduleId, modelBufferFilePath, modelDataBuffer);

            bool bConfLoading = false;

            // Only a null data buffer leads to the factory-settings path.
            if (modelDataBuffer != null)
            {
                bConfLoading = true;
            }


            this.InitializeMembers();

            if (this.pamInitialized == true)
            {
                this.Pretreatments(bConfLoading);
            }

            this.isLoadingBackup = false;
        }

        #endregion

        #region pretreatments

        /// <summary>
        /// Method to do the pretreatments on models
        /// </summary>
        /// <param name="bConfLoading">flag to know if the pretreatments is done at the loading. 
        /// It corresponds to be true if there is a existing configuration in the ATV, false if it is a factory configuration</param>
        protected virtual void Pretreatments(bool bConfLoading)
        {
            // While this flag is set, NotifyToFDTOnParameterChanged sends nothing. This covers the
            // value changes raised by the writes or the factory reset below.
            this.isInPretreatmentsMode = true;
            if (systemDevice == null)
            {
                // Looked up only once. Later calls reuse the cached device.
                systemDevice = (ISystemDevice)this.Kernel.ElementsProvider.GetElement<DeviceBrick>(string.Format(SYSTEM_BRICK_PATH, this.Kernel.DomainId));
            }
            foreach (IModel model in this.GetModels())
            {
                foreach (IConfiguration configuration in model.GetConfigurations())
                {
                    foreach (IParameter parameter in configuration.GetParameters())
                    {
                        IExtendedAttribute valueAttribute = parameter.GetAttribute("Value");
                        if (valueAttribute != null)
                        {
                            // An attribute that is already a key was indexed and subscribed by an
                            // earlier load, so it is skipped to avoid attaching the handler twice.
                            if (!this.dicoParamMnemoByAttValue.ContainsKey(valueAttribute))
                            {
                                string mnemo = parameter.GetAttribute("Mnemo").AsString();
                                this.dicoParamMnemoByAttValue.Add(valueAttribute, mnemo);

                                // Each attribute is still subscribed even when its mnemonic is
                                // already mapped to an earlier parameter.
                                if (!this.dicoParamByMnemo.ContainsKey(mnemo))
                                {
                                    this.dicoParamByMnemo.Add(mnemo, parameter);
                                }

                                if (readonlyParams.Contains(parameter.Id))
                                {
                                    if (valueAttribute.Range != null)
                                    {
                                        valueAttribute.Range.CheckRangeEnabled = false;
                                    }

                                }
                                // From here on, every change of this Value attribute is forwarded
                                // to the interpreter by ParameterValueHasChanged.
                                valueAttribute.ValueChanged += new IAttributeValueChangedHandler(this.ParameterValueHasChanged);
                            }
                        }

                    }
                }
            }



            // Configuration loading: the values held by the model are copied into the
            // interpreter's registers.
            if (bConfLoading)
            {
                foreach (KeyValuePair<string, IParameter> parameterItem in this.dicoParamByMnemo)
                {
                    IParameter parameter = parameterItem.Value;
                    IAttribute valueAttribute = parameter.GetAttribute("Value");
                    // _GetAttributeValue yields a short. Casting it to uint sign-extends in the
                    // default unchecked context, so -1 becomes 0xFFFFFFFF.
                    uint paramValue = (uint)_GetAttributeValue(valueAttribute);
                    ushort mbAddress = (ushort)parameter.GetAttribute("mbAddress").AsObject();
                    // An mbAddress of zero means the parameter has no interpreter register, so
                    // nothing is written for it.
                    if (mbAddress != 0)
                    {
                        this.ps2OBInterpreter.write_value32(paramValue, mbAddress);
                    }
                }
            }
            else
            {
                // Factory path: the interpreter resets itself and every parameter is then re-read
                // from it into the model.
                this.ResetToFactorySettings();
            }

            this.isInPretreatmentsMode = false;
        }


        /// <summary>
        /// Reset to factory setting
        /// </summary>
        public virtual void ResetToFactorySettings()
        {
            // Does nothing when no interpreter exists, for example when the PAM paths were
            // missing.
            if (this.ps2OBInterpreter != null)
            {
                this.ps2OBInterpreter.ResetToFactorySettings();
                // Re-reads all parameters because the interpreter's values changed underneath the
                // model.
                this.UpdateParameters();
            }
        }


        #endregion

        #region parameter modification treatment


        /// <summary>
        /// Callback which is called when a parameter changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="attribute"></param>
        protected virtual void ParameterValueHasChanged(object sender, IAttribute attribute)
        {
            // Only the first two bytes of the attribute are used, read as a signed 16-bit value.
            int value = _GetAttributeValue(attribute);
            ushort valueMb = 0;
            // The attribute's parent element is the parameter that carries mbAddress.
            ushort mbAddress = _GetParameterAddress((IParameter)((IElement)attribute).Parent);
            if (mbAddress != 0)
            {
                // The value is first formatted to 16 bits according to whether the register at
                // this address is signed, then written with write_value32.
                valueMb = this.ps2OBInterpreter.format16(value, this.ps2OBInterpreter.IsSigned(mbAddress));
                this.ps2OBInterpreter.write_value32(valueMb, mbAddress);
            }

            // The full re-read refreshes the values, factory values and ranges of all parameters,
            // since one change may affect others in the interpreter.
            if (!InhibateUpdate)
            {
                this.UpdateParameters();
            }
            SetDataSetModified();

            // The system model is told about the change only once the system topology is
            // initialized and this brick is not marked released.
            if (this.systemDevice.IsTopologyInitialized && !m_Released)
            {
                // As the param have changed, we should signal it to the systemModel
                if (attribute != null && ((IElement)attribute).Parent != null)
                {
                    IParameter parameter = (IParameter)((IElement)attribute).Parent;
                    if (parameter.Persisted)
                    {
                        // Ids starting with IOAI or IOAO, or equal to IOSACT, additionally set the
                        // ProcessParameterModified applicative state in the system device's extra
                        // data.
                        if (parameter.Id.StartsWith("IOAI") ||
                            parameter.Id.StartsWith("IOAO") ||
                            parameter.Id.Equals("IOSACT"))
                        {
                            IAttribute att = ((IDeviceBrick)this.systemDevice).ExtraDataParametersManager.GetAttribute("MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#ProcessParameterModified");
                            if (att != null)
                            {
                                att.ChangeFrom(this, "true");
                            }
                        }

                        // Every persisted parameter that reaches this point triggers the
                        // notification, subject to the load and pretreatment flags.
                        NotifyToFDTOnParameterChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the OnParameterChanged event through the services manager, except while a load or
        /// pretreatments are running.
        /// </summary>
        private void NotifyToFDTOnParameterChanged()
        {
            // if we are in pretreatments mode we consider that it in FactorySetting loading
            // no need to notify as this generat a lot of communication on the Network plug and play
            if (!this.isLoadingBackup && !this.isInPretreatmentsMode)
            {
                this.kernel.ServicesManager.NotifyEvent("OnParameterChanged", ON_PARAMETER_CHANGED_ROOT);
            }
        }

        /// <summary>
        /// Update the parameter (value attribute) value property
        /// Warning: this method only set or reset the ModifiedFS property, there is 
        /// no archive worry, it should be put elsewhere
        /// </summary>
        /// <param name="param"></param>
        public virtual void UpdateParameterValueProperty(IParameter param)
        {
            // A null parameter is ignored. ModifiedFS is set true when the string forms of Value
            // and FactoryValue differ, and false when they match: Value "5" with FactoryValue "5"
            // gives false.
            if (param != null)
            {
                IExtendedAttribute valueAttr = param.GetAttribute("Value");
                IExtendedAttribute factoryValueAttr = param.GetAttribute("FactoryValue");
                IAttribute modifiedAtt = valueAttr.GetProperty("ModifiedFS");
                if (modifiedAtt != null)
                {
                    if (valueAttr.AsString() != factoryValueAttr.AsString())
                    {
                        modifiedAtt.ChangeFrom(this, true);
                    }
                    else
                    {
                        modifiedAtt.ChangeFrom(this, false);
                    }
                }
            }
        }


        /// <summary>
        /// Get the short value of an attribute
        /// </summary>
        /// <param name="attribute"></param>
        /// <returns></returns>
        protected static short _GetAttributeValue(IAttribute attribute)
        {
            // BitConverter reads the first two bytes in machine byte order, and any further bytes
            // are ignored. On a little-endian machine, bytes 0x34,0x12 give 0x1234.
            return BitConverter.ToInt16(attribute.AsBytes(), 0);
        }


        /// <summary>
        /// Get the mbAddress value for a parameter
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        protected static ushort _GetParameterAddress(IParameter parameter)
        {
            // Unboxing with a direct cast requires the stored object to be exactly a ushort;
            // another numeric type throws InvalidCastException. UpdateParameter uses
            // Convert.ToUInt16 instead, which accepts other numeric types.
            return (ushort)parameter.GetAttribute("mbAddress").AsObject();
        }



        #endregion

        #region update parameters

        /// <summary>
        /// Update all parameters
        /// </summary>
        protected virtual void UpdateParameters()
        {
            // Visits every parameter of every configuration of every model. Unmapped parameters
            // still get their ModifiedFS property refreshed.
            foreach (IModel model in this.GetModels())
            {
                foreach (IConfiguration configuration in model.GetConfigurations())
                {
                    foreach (IParameter parameter in configuration.GetParameters())
                    {
                        this.UpdateParameter(parameter);
                    }
                }
            }
        }


        /// <summary>
        /// Update the a parameter 
        /// </summary>
        /// <param name="parameter">parameter to update</param>
        protected virtual void UpdateParameter(IParameter parameter)
        {
            IExtendedAttribute addressAttr = parameter.GetAttribute("mbAddress");
            // A zero address means the parameter is not held by the interpreter. Only
            // UpdateParameterValueProperty then runs, at the end of this method.
            ushort mbAddress = Convert.ToUInt16(addressAttr.AsObject());
            if (mbAddress != 0)
            {
                this.UpdateParameterValueAttribute(parameter, mbAddress);
                this.UpdateParameterFactoryValueAttribute(parameter, mbAddress);
                // Simple parameters get their min and max refreshed. List, bitmap and deviceNet
                // parameters get their allowed values rebuilt. Any other type gets no range
                // update.
                switch (this.ps2OBInterpreter.GetParameterType(mbAddress))
                {
                    case Ps2OBInterpreter.Parameter.enumType.simple:
                        this.UpdateSimpleParameterMinValueAttribute(parameter, mbAddress);
                        this.UpdateSimpleParameterMaxValueAttribute(parameter, mbAddress);
                        break;

                    case Ps2OBInterpreter.Parameter.enumType.list:
                        this.UpdateParameterPossibleValues(parameter, mbAddress);
                        break;
                    case Ps2OBInterpreter.Parameter.enumType.bitmap:
                        this.UpdateParameterPossibleValues(parameter, mbAddress);
                        break;
                    case Ps2OBInterpreter.Parameter.enumType.deviceNet:
                        this.UpdateParameterPossibleValues(parameter, mbAddress);
                        break;
                }
            }
            // Runs after Value and FactoryValue have been re-read, so the ModifiedFS comparison
            // uses the fresh values.
            this.UpdateParameterValueProperty(parameter);
        }



        /// <summary>
        /// Update the parameter Value Attribute
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="mbAddress"></param>
        protected virtual void UpdateParameterValueAttribute(IParameter parameter, ushort mbAddress)
        {
            IExtendedAttribute valueAttr = parameter.GetAttribute("Value");
            uint value = 0;
            // The 32-bit register value is cast to int, which is unchecked by default, so
            // 0xFFFFFFFF is stored as -1.
            this.ps2OBInterpreter.read_value32(ref value, mbAddress);
            valueAttr.ChangeFrom(this, (int)value);
        }


        /// <summary>
        /// Update the parameter Factory Value Attribute
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="mbAddress"></param>
        protected virtual void UpdateParameterFactoryValueAttribute(IParameter parameter, ushort mbAddress)
        {
            IExtendedAttribute factoryValueAttr = parameter.GetAttribute("FactoryValue");
            // FactoryValue is optional. When it is absent, the factory default is not read.
            if (factoryValueAttr != null)
            {
                int value = this.ps2OBInterpreter.GetNumericalParameterDefaultValue(mbAddress);
                factoryValueAttr.ChangeFrom(this, value);
            }
        }


        /// <summary>
        /// Update the parameter MinValue Attribute
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="mbAddress"></param>
        protected virtual void UpdateSimpleParameterMinValueAttribute(IParameter parameter, ushort mbAddress)
        {
            IExtendedAttribute minValueAttr = parameter.GetAttribute("MinValue");
            if (minValueAttr != null)
            {
                int value = this.ps2OBInterpreter.GetNumericalParameterMinValue(mbAddress);
                string valueString = value.ToString();
                // Comparing the strings first avoids raising a change when the min is already the
                // same.
                if (!valueString.Equals(minValueAttr.AsString()))
                {
                    minValueAttr.ChangeFromString(this, valueString);
                }
            }
        }


        /// <summary>
        /// Update the parameter MaxValue Attribute
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="mbAddress"></param>
        protected virtual void UpdateSimpleParameterMaxValueAttribute(IParameter parameter, ushort mbAddress)
        {
            IExtendedAttribute maxValueAttr = parameter.GetAttribute("MaxValue");
            if (maxValueAttr != null)
            {
                int value = this.ps2OBInterpreter.GetNumericalParameterMaxValue(mbAddress);
                string valueString = value.ToString();
                // Same guard as for the min value: the max is only changed when its string form
                // differs.
                if (!valueString.Equals(maxValueAttr.AsString()))
                {
                    maxValueAttr.ChangeFromString(this, valueString);
                }
            }
        }


        /// <summary>
        /// Update possible values for a list parameter
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="mbAddress"></param>
        protected virtual void UpdateParameterPossibleValues(IParameter parameter, ushort mbAddress)
        {
            Dictionary<int, string> possibleValues = this.ps2OBInterpreter.GetParameterPossibleValues(mbAddress);
            IExtendedAttribute valueAttribute = parameter.GetAttribute("Value");
            IRange valueRange = valueAttribute.Range;
            // Non-set ranges are kept, while the set ranges are replaced by the interpreter's
            // current possible values. Only the dictionary's strings are used; its keys are
            // ignored. Possible values {0:"A",1:"B"} leave the kept ranges plus the allowed values
            // "A" and "B".
            List<IValueRange> saveAllowedRange = new List<IValueRange>();
            foreach(IValueRange range in valueRange.AllowedValues)
            {
                if(!(range is ISetRange))
                {
                    saveAllowedRange.Add(range);
                }
            }
            valueRange.Clear();
            foreach (IValueRange range in saveAllowedRange)
            {
                valueRange.AddAllowedRange(range);
            }
            foreach (string possibleValue in possibleValues.Values)
            {
                valueRange.AddAllowedValue(possibleValue);
            }
        }


        #endregion

        #region initializing and releasing members

        
        /// <summary>
        /// Initializing the members
        /// </summary>
        protected override void Initializing()
        {            
            // Base initialization runs first, then the interpreter is prepared.
            base.Initializing();

            // Both paths are required. Otherwise an error is reported, pamInitialized becomes
            // false and no interpreter is created.
            if (!String.IsNullOrEmpty(ps2PamDllPath) && !String.IsNullOrEmpty(ps2PamFilePath))
            {
                // The interpreter is obtained through a virtual factory method, so a derived class
                // can supply another implementation.
                this.ps2OBInterpreter = Instantiateps2OBInterpreter();
                this.pamInitialized = this.ps2OBInterpreter.InitializePam(ps2PamFilePath, ps2PamDllPath);
                if (!this.pamInitialized && this.kernel != null)
                {
                    // On failure the error is reported, but the interpreter instance stays
                    // assigned.
                    this.kernel.ServicesManager.NotifyError(ErrorLevel.ERR_ERROR, Resource.InvalidOptionBoardLibrary);
                }
            }
            else
            {
                this.pamInitialized = false;
                if (this.kernel != null)
                {
                    this.kernel.ServicesManager.NotifyError(ErrorLevel.ERR_ERROR, Resource.InvalidOBFilePath);
                }
            }
        }

        /// <summary>
        /// Instanciate ps2 OB interpreter
        /// </summary>
        /// <returns></returns>
        protected virtual IPs2OBInterpreter Instantiateps2OBInterpreter()
        {
            // Default factory: builds the interpreter with this brick's kernel.
            return new Ps2OBInterpreter.Ps2OBInterpreter(this.kernel);
        }

        /// <summary>
        /// Releasing holds this false while it runs and sets it true once it is done.
        /// ParameterValueHasChanged checks it before notifying the system model.
        /// </summary>
        protected bool m_Released = false;

        /// <summary>
        /// Read-only view of m_Released.
        /// </summary>
        public bool Released
        {
            get
            {
                return m_Released;
            }
        }

        /// <summary>
        /// Releasing the members
        /// </summary>
        protected override void Releasing()
        {
            //mark that the parameters manager is no more loaded
            m_Released = false;

            // The PAM is finalized before the interpreter reference is dropped.
            if (this.ps2OBInterpreter != null)
            {
                this.ps2OBInterpreter.FinalizePam();
            }
            this.ps2OBInterpreter = null;
            ps2PamDllPath = null;
            ps2PamFilePath = null;
            this.dicoParamByMnemo.Clear();
            // Removing a fresh delegate instance works because delegates compare equal when their
            // target and method match.
            foreach (IExtendedAttribute valueAttribute in this.dicoParamMnemoByAttValue.Keys)
            {
                valueAttribute.ValueChanged -= new IAttributeValueChangedHandler(this.ParameterValueHasChanged);
            }
            this.dicoParamMnemoByAttValue.Clear();
            // The base release runs after this brick's own maps and subscriptions are cleared.
            base.Releasing();

            //notify that the parameters manager is released
            m_Released = true;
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
            // Returns false when no interpreter exists. Otherwise it returns the interpreter's
            // result.
            return this.ps2OBInterpreter != null && this.ps2OBInterpreter.EnableConsistency();
        }

        /// <summary>
        /// Convert parameters using registers into parameters using internal variable (not registers)
        /// and emits the procInfo callback for the ATV if PPI mode is enabled
        /// </summary>
        /// <returns>cycle is done or not</returns>
        public bool DisableConsistency()
        {
            // Returns false when no interpreter exists, otherwise the interpreter's result.
            return this.ps2OBInterpreter != null && this.ps2OBInterpreter.DisableConsistency();
        }

        #endregion


    }
}
