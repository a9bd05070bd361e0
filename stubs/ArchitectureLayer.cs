// Stand-in for the architecture kernel (ArchitectureLayer), the host of the device software's bricks: it
// is not to be had, so this is the plain part of it that lets a brick run: a kernel with its domain id, a
// registry of elements by path, a services manager that keeps what it was told, and the brick lifecycle.
using System.Collections.Generic;
using System.Xml;
using ArchitectureLayer.Services;

namespace ArchitectureLayer.Services
{
    /// <summary>
    /// Level of an error notified to the kernel.
    /// </summary>
    public enum ErrorLevel
    {
        ERR_ERROR,
    }

    /// <summary>
    /// Services of the kernel: keeps the errors and events it is told, in order, for the host to read.
    /// </summary>
    public class ServicesManager
    {
        private readonly List<string> notifications = new List<string>();

        /// <summary>
        /// What the kernel was told, one line each: "level: text" or "event: xml".
        /// </summary>
        public List<string> Notifications
        {
            get { return this.notifications; }
        }

        public void NotifyError(ErrorLevel level, string text)
        {
            this.notifications.Add(level + ": " + text);
        }

        public void NotifyEvent(string eventName, string eventXml)
        {
            this.notifications.Add(eventName + ": " + eventXml);
        }
    }
}

namespace ArchitectureLayer.Architecture
{
    /// <summary>
    /// An element of the architecture: a brick, or the owner of a port.
    /// </summary>
    public interface IArchitectureElement
    {
    }

    /// <summary>
    /// Registry of the architecture's elements by path.
    /// </summary>
    public class ElementsProvider
    {
        private readonly Dictionary<string, object> elements = new Dictionary<string, object>();

        public void Register(string path, object element)
        {
            this.elements[path] = element;
        }

        /// <summary>
        /// Gets the element registered at a path; null when none of that type is there.
        /// </summary>
        public T GetElement<T>(string path) where T : class
        {
            object element;
            this.elements.TryGetValue(path, out element);
            return element as T;
        }
    }

    /// <summary>
    /// The kernel of one domain.
    /// </summary>
    public class Kernel
    {
        public Kernel(string domainId)
        {
            this.DomainId = domainId;
            this.ElementsProvider = new ElementsProvider();
            this.ServicesManager = new ServicesManager();
        }

        public string DomainId { get; private set; }

        public ElementsProvider ElementsProvider { get; private set; }

        public ServicesManager ServicesManager { get; private set; }
    }

    /// <summary>
    /// Base of every brick: the kernel it runs in, and its lifecycle.
    /// </summary>
    public abstract class Brick : IArchitectureElement
    {
        protected Kernel kernel;

        /// <summary>
        /// The kernel, handed to the brick by its host.
        /// </summary>
        public Kernel Kernel
        {
            get { return this.kernel; }
            set { this.kernel = value; }
        }

        public void LoadConfiguration(XmlDocument configDocument)
        {
            this.DoLoadConfiguration(configDocument);
        }

        public void Release()
        {
            this.Releasing();
        }

        protected virtual void DoLoadConfiguration(XmlDocument configDocument)
        {
        }

        protected void InitializeMembers()
        {
            this.Initializing();
        }

        protected virtual void Initializing()
        {
        }

        protected virtual void Releasing()
        {
        }
    }
}
