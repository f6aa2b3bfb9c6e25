// Stand-in for the maker's framework (Fenlalio.CommonLibrary), which is not to be had here:
// entities, entity lists and repositories over a file store that stands in for the database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Serialization;

namespace Fenlalio.CommonLibrary.Entities
{
    public class BaseEntity
    {
        public long Id { get; set; }

        public void Persist()
        {
            Store.Save(GetType(), new[] { this });
        }

        public void DeserializeFromXml(XmlReader reader, object context = null)
        {
            var root = new XmlRootAttribute(reader.LocalName) { Namespace = reader.NamespaceURI };
            var serializer = new XmlSerializer(GetType(), null, BaseEntityDeserializer.Types.ToArray(), root, null);
            object read = serializer.Deserialize(reader);

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                property.SetValue(this, property.GetValue(read));
            }
        }
    }

    public class EntityList<T> : List<T>
    {
        public EntityList()
        {
        }

        public EntityList(IEnumerable<T> items) : base(items)
        {
        }
    }

    public class Repository<T> where T : BaseEntity
    {
        public EntityList<T> GetAll()
        {
            return new EntityList<T>(Store.Read(typeof(T)).Cast<T>());
        }

        public T GetById(long id)
        {
            return GetAll().FirstOrDefault(entity => entity.Id == id);
        }

        public virtual void Save(IEnumerable<T> entities)
        {
            Store.Save(typeof(T), entities);
        }
    }

    /// <summary>
    /// The database's stand-in: one XML file per entity type (a List of it) in the folder named by
    /// the appSetting DatabaseDirectory. A missing file is an empty table.
    /// </summary>
    internal static class Store
    {
        private static readonly object sync = new object();

        public static IList Read(Type type)
        {
            lock (sync)
            {
                string file = FileOf(type);
                if (!File.Exists(file))
                {
                    return (IList)Activator.CreateInstance(ListOf(type));
                }

                using (FileStream stream = File.OpenRead(file))
                {
                    return (IList)new XmlSerializer(ListOf(type)).Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Id 0 gets the next free Id (set on the caller's object); a stored Id updates its row, where every
        /// property the caller left null keeps its stored value; any other entity is added.
        /// </summary>
        public static void Save(Type type, IEnumerable<BaseEntity> entities)
        {
            lock (sync)
            {
                IList rows = Read(type);
                PropertyInfo[] stored = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(XmlIgnoreAttribute))).ToArray();

                foreach (BaseEntity entity in entities)
                {
                    if (entity.Id == 0)
                    {
                        entity.Id = rows.Cast<BaseEntity>().Select(row => row.Id).DefaultIfEmpty().Max() + 1;
                    }

                    BaseEntity row = rows.Cast<BaseEntity>().FirstOrDefault(r => r.Id == entity.Id);
                    if (row == null)
                    {
                        rows.Add(entity);
                        continue;
                    }

                    foreach (PropertyInfo property in stored.Where(p => p.GetValue(entity) == null))
                    {
                        property.SetValue(entity, property.GetValue(row));
                    }
                    rows[rows.IndexOf(row)] = entity;
                }

                using (FileStream stream = File.Create(FileOf(type)))
                {
                    new XmlSerializer(ListOf(type)).Serialize(stream, rows);
                }
            }
        }

        private static string FileOf(Type type)
        {
            return Path.Combine(ConfigurationManager.AppSettings["DatabaseDirectory"], type.Name + ".xml");
        }

        private static Type ListOf(Type type)
        {
            return typeof(List<>).MakeGenericType(type);
        }
    }
}
