/*
 * Resolves performance-monitor service implementations by name through reflection. FactoryBase
 * scans the executing assembly once per T/U pair and registers each type assignable to T that
 * carries a U attribute under that attribute's name. GetInstance then builds one with its
 * parameterless constructor. PerfMonServiceFactory falls back to the default service when the
 * lookup fails, and InstanceManager keeps a per-group registry of names to instance IDs used to
 * correlate IIS entities.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace PerfMonitor
{
    public abstract class FactoryBase<T, U>
        where T : class
		where U : class, IAttribute
    {
        #region Properties

        /// <summary>
        /// Shared per closed generic type. A later type with the same attribute name replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<string, Type> _instanceTypeDictionary;

        #endregion

        #region Constructor

        static FactoryBase()
        {
            _instanceTypeDictionary = new Dictionary<string, Type>();
            var instanceTypes = new List<Type>(Assembly.GetExecutingAssembly().GetTypes());
            Type perfType = typeof(T);
            // Only types assignable to T are scanned; each is registered under its U attribute's name.
            instanceTypes = instanceTypes.FindAll(delegate(Type p) { return perfType.IsAssignableFrom(p); });
            instanceTypes.ForEach(delegate(Type p) {
                var attributes = p.GetCustomAttributes(typeof(U), false);
                if (attributes.Length > 0)
                {
                    var attribute = attributes[0] as U;
                    if (attribute != null)
                    {
                        _instanceTypeDictionary[attribute.Name] = p;
                    }
                }
            });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null for an unknown or null identifier, for a type without a public
        /// parameterless constructor, or when the constructor throws. A new instance is created on
        /// each call.
        /// </summary>
        protected static T GetInstance(string identifier)
        {
            var instance = default(T);

            try
            {
                Type type;
                if (_instanceTypeDictionary.TryGetValue(identifier, out type))
                {
                    var ctor = type.GetConstructor(Type.EmptyTypes);
                    return ctor.Invoke(null) as T;
                }
            }
            catch (Exception)
            {
                instance = default(T);
            }

            return instance;
        }

        #endregion
    }

    public class PerfMonServiceFactory : FactoryBase<Services.IPerformanceMonitorService, Services.PerfMonServiceAttribute>
    {
        public static Services.IPerformanceMonitorService GetService(string serviceName)
        {
            var service = FactoryBase<Services.IPerformanceMonitorService, Services.PerfMonServiceAttribute>.GetInstance(serviceName);
            if (service == null)
            {
                // Any failed lookup falls back to the default service, so callers never get null.
                service = new Services.PerformanceMonitorService();
            }
            return service;
        }
    }

    public class InstanceManager
    {
        #region Properties

        public string GroupID { get; set; }
        public string GroupName { get; set; }
        internal IDictionary<string, InstanceInfo> InstanceMappings { get; set; }

        #endregion

        #region Constructor

        public InstanceManager(string group, string parentGroup = null)
        {
            this.GroupID = group;
            // GroupName defaults to the group ID when no parent is given.
            this.GroupName = parentGroup ?? group;
            this.InstanceMappings = new Dictionary<string, InstanceInfo>();
        }

        #endregion

        #region Methods

        public bool HasInstance(string instanceName)
        {
            return this.InstanceMappings.ContainsKey(instanceName);
        }

        internal InstanceInfo GetInstanceInfo(string instanceName)
        {
            InstanceInfo instanceInfo = null;
            this.InstanceMappings.TryGetValue(instanceName, out instanceInfo);
            return instanceInfo;
        }

        /// <summary>
        /// The first registration wins: a repeated name keeps its original ID, and a null ID is
        /// stored as empty.
        /// </summary>
        public void AddInstance(string instanceName, string instanceID = null)
        {
            if (!this.InstanceMappings.ContainsKey(instanceName))
            {
                this.InstanceMappings[instanceName] = new InstanceInfo { InstanceID = instanceID ?? "", InstanceName = instanceName };
            }
        }

        public void Clear()
        {
            this.InstanceMappings.Clear();
        }

        #endregion
    }
}
