// Stand-in for the SQLiteNetExtensions package (not served here): one-to-many loading, updating and cascading delete on sqlite-net, read from the attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation
    {
        None = 0,
        CascadeRead = 1,
        CascadeInsert = 2,
        CascadeDelete = 4,
        All = CascadeRead | CascadeInsert | CascadeDelete
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OneToManyAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(Type foreignType) { ForeignType = foreignType; }

        public Type ForeignType { get; }
    }
}

namespace SQLiteNetExtensions.Extensions
{
    public static class RelationshipExtensions
    {
        class Relation
        {
            public PropertyInfo List, ForeignKey;
            public CascadeOperation Cascade;
            public TableMapping Child;
            public string Column;
        }

        static IEnumerable<Relation> OneToMany(SQLiteConnection conn, Type type) =>
            from p in type.GetProperties()
            let a = p.GetCustomAttribute<OneToManyAttribute>()
            where a != null
            let child = p.PropertyType.GetGenericArguments()[0]
            let fk = child.GetProperties().First(c => c.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == type)
            let map = conn.GetMapping(child)
            select new Relation { List = p, ForeignKey = fk, Cascade = a.CascadeOperations, Child = map, Column = map.FindColumnWithPropertyName(fk.Name).Name };

        static object Key(SQLiteConnection conn, object obj) => conn.GetMapping(obj.GetType()).PK.GetValue(obj);

        public static T GetWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : new()
        {
            var obj = conn.Get<T>(pk);
            GetChildren(conn, obj, recursive);
            return obj;
        }

        static void GetChildren(SQLiteConnection conn, object obj, bool recursive)
        {
            foreach (var r in OneToMany(conn, obj.GetType()))
            {
                var list = (IList)Activator.CreateInstance(r.List.PropertyType);
                foreach (var child in conn.Query(r.Child, $"select * from \"{r.Child.TableName}\" where \"{r.Column}\" = ?", Key(conn, obj)))
                {
                    // Recursion here follows every one-to-many relation, where a recursive read in
                    // SQLiteNetExtensions follows only the relations marked CascadeRead.
                    if (recursive)
                        GetChildren(conn, child, true);
                    list.Add(child);
                }
                r.List.SetValue(obj, list);
            }
        }

        /// <summary>
        /// Unlike SQLiteNetExtensions, whose UpdateWithChildren only rewrites the foreign keys of
        /// children already stored, this stub writes every column of each child and inserts a child
        /// that no row matched.
        /// </summary>
        public static void UpdateWithChildren(this SQLiteConnection conn, object obj)
        {
            conn.Update(obj);
            var pk = Key(conn, obj);
            foreach (var r in OneToMany(conn, obj.GetType()))
            {
                conn.Execute($"update \"{r.Child.TableName}\" set \"{r.Column}\" = null where \"{r.Column}\" = ?", pk);
                foreach (var child in (IEnumerable)r.List.GetValue(obj) ?? new object[0])
                {
                    r.ForeignKey.SetValue(child, pk);
                    if (conn.Update(child) == 0)
                        conn.Insert(child);
                }
            }
        }

        public static void Delete(this SQLiteConnection conn, object obj, bool recursive)
        {
            if (recursive)
                foreach (var r in OneToMany(conn, obj.GetType()).Where(r => r.Cascade.HasFlag(CascadeOperation.CascadeDelete)))
                    foreach (var child in (IEnumerable)r.List.GetValue(obj) ?? new object[0])
                        Delete(conn, child, true);
            conn.Delete(obj);
        }
    }
}
