// Stand-in for the maker's framework (Fenlalio.CommonLibrary), which is not to be had here:
// the serialization registry, lists, settings and business transactions that the migration calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.Serialization
{
    public static class BaseEntityDeserializer
    {
        internal static readonly HashSet<Type> Types = new HashSet<Type>();

        /// <summary>
        /// Registers the assembly's entity types as the extra types of BaseEntity.DeserializeFromXml.
        /// </summary>
        public static void AddAssemblyTypes(Assembly assembly)
        {
            Types.UnionWith(assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)));
        }
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
    }

    public class PagedList<T> : List<T>
    {
    }

    public class StringListDataRecord : List<string>
    {
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string ApplicationName => ConfigurationManager.AppSettings["ApplicationName"];

        public static string SystemUserCode => ConfigurationManager.AppSettings["SystemUserCode"];

        public static string SystemCompanyCode => ConfigurationManager.AppSettings["SystemCompanyCode"];
    }

    public static class ConcurrentDictionaryExtensions
    {
        public static bool AddIfNew<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> pair)
        {
            return dictionary.TryAdd(pair.Key, pair.Value);
        }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }

        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }

        public string LoggedCompanyCode { get; set; }

        public string CultureCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    /// <summary>
    /// Carries the context of the work done inside it; the store writes at once, so there is nothing to commit.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public static bool PersistLog { get; set; }

        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo)
            : this(name, applicationInfo, sessionInfo, new ProcessInfo(), false)
        {
        }

        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool persistLog)
        {
            Name = name;
            ApplicationInfo = applicationInfo;
            SessionInfo = sessionInfo;
            ProcessInfo = processInfo;
        }

        public string Name { get; }

        public ApplicationInfo ApplicationInfo { get; }

        public SessionInfo SessionInfo { get; }

        public ProcessInfo ProcessInfo { get; }

        public void Dispose()
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public class StringValuePair
    {
        public string Value { get; set; }
    }

    public enum BaseStateEnum
    {
        Active
    }
}
