// Stand-in for the parameters-manager framework (ParametersManager.Architecture), the maker's library: a
// brick that holds parameter models read from the plain model XML, sets the saved values of a data buffer
// (the saved-data XML that README shows), and finds attributes by path through its port.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ArchitectureLayer.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;

namespace ParametersManager.Architecture
{
    /// <summary>
    /// The port of a parameters manager, held by the host.
    /// </summary>
    public interface IParametersManagerPort
    {
        IExtendedAttribute GetAttribute(string path);
    }

    /// <summary>
    /// Port of a parameters manager brick.
    /// </summary>
    public class ParametersManagerPort : IParametersManagerPort
    {
        private readonly ParametersManagerBrick parametersManagerBrick;

        public ParametersManagerPort(ParametersManagerBrick myParametersManagerBrick, IArchitectureElement myPortOwner)
        {
            this.parametersManagerBrick = myParametersManagerBrick;
        }

        public IExtendedAttribute GetAttribute(string path)
        {
            return this.parametersManagerBrick.GetAttribute(path);
        }
    }

    /// <summary>
    /// Brick that manages parameter models.
    /// </summary>
    public class ParametersManagerBrick : Brick
    {
        protected List<string> configSchemas;

        protected IParametersManagerPort parameterManagerPort;

        protected bool bInhibateAttributeValueChangedEvent;

        private readonly List<Model> models = new List<Model>();

        /// <summary>
        /// The port, created when the configuration is loaded.
        /// </summary>
        public IParametersManagerPort Port
        {
            get { return this.parameterManagerPort; }
        }

        /// <summary>
        /// True once a value of the data set has been modified.
        /// </summary>
        public bool IsDataSetModified { get; private set; }

        /// <summary>
        /// Loads models from files, each with the data buffer of the same index when there is one.
        /// </summary>
        public virtual void LoadModelsFromFiles(IList<string> modelFilePathsList, IList<string> modelDataBuffersList)
        {
            for (int i = 0; i < modelFilePathsList.Count; i++)
            {
                bool hasData = modelDataBuffersList != null && i < modelDataBuffersList.Count;
                this.LoadModel(File.ReadAllText(modelFilePathsList[i]), hasData ? modelDataBuffersList[i] : null);
            }
        }

        public virtual void LoadModelFromResource(string modelBuffer, string modelDataBuffer)
        {
            this.LoadModel(modelBuffer, modelDataBuffer);
        }

        /// <summary>
        /// Loads a module's model from its file.
        /// </summary>
        public virtual void LoadModelFromResource(string moduleId, string modelBufferFilePath, string modelDataBuffer)
        {
            this.LoadModel(File.ReadAllText(modelBufferFilePath), modelDataBuffer);
        }

        public IEnumerable<IModel> GetModels()
        {
            return this.models;
        }

        public void SetDataSetModified()
        {
            this.IsDataSetModified = true;
        }

        /// <summary>
        /// Gets an attribute by its path, such as MDL#model|CFG#configuration|PRM#parameter|ATB#attribute.
        /// </summary>
        public IExtendedAttribute GetAttribute(string path)
        {
            string[] ids = path.Split('|').Select(segment => segment.Substring(segment.IndexOf('#') + 1)).ToArray();
            Element element = this.models.FirstOrDefault(model => model.Id == ids[0]);
            for (int i = 1; element != null && i < ids.Length; i++)
            {
                element = element.GetChild(ids[i]);
            }

            return element as IExtendedAttribute;
        }

        private void LoadModel(string modelBuffer, string modelDataBuffer)
        {
            this.models.Add(Model.Read(modelBuffer));
            if (modelDataBuffer != null)
            {
                XmlDocument data = new XmlDocument();
                data.LoadXml(modelDataBuffer);
                foreach (XmlElement value in data.DocumentElement.SelectNodes("Value"))
                {
                    this.GetAttribute(value.GetAttribute("path")).ChangeFromString(this, value.InnerText);
                }
            }
        }
    }
}
