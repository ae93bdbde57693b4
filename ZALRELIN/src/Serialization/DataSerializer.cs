/*
 * Maps the public instance fields and properties of one type onto the columns of a DataTable,
 * turning rows into objects and objects into rows. The constructor builds the member-to-column map
 * once, and both directions read that same map, so a member with no matching column is never read
 * or written. Reading creates an instance, converts and assigns each non-null cell, then runs
 * IDeserializationCallback with the row. Writing appends one new row per item to the same table.
 * The TRACE define keeps the Trace.WriteLine calls in this file compiled in.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ZALRELIN.Serialization
{
    public sealed class DataSerializer
    {
        /// <summary>
        /// Cells are read from this table, and Serialize appends new rows to it.
        /// </summary>
        internal readonly DataTable table;
        internal readonly Type objType;
        internal readonly FieldInfo[] fieldInfos;
        internal readonly PropertyInfo[] propInfos;
        /// <summary>
        /// Filled only in the constructor, through AddExistColumn, so it holds just the members
        /// whose column already existed in the table.
        /// </summary>
        internal readonly Dictionary<MemberInfo, DataColumn> columns = new Dictionary<MemberInfo, DataColumn>();

        /// <summary>
        /// Only public instance members are looked at, fields before properties, and no columns are
        /// created here: a member without a same-named column is left out of the map.
        /// </summary>
        public DataSerializer(Type objType, DataTable table)
        {
            this.table = table;
            this.objType = objType;

            FieldInfo[] fieldInfos = objType.GetFields(BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo[] propInfos = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            this.AddExistColumns(table, fieldInfos);
            this.AddExistColumns(table, propInfos);
        }

        /// <summary>
        /// The cast to T throws unless objType is T or derives from it. An empty table gives an
        /// empty list, and the list is sized up front to the row count.
        /// </summary>
        public List<T> Deserialize<T>()
        {
            ConstructorInfo constructorInfo = objType.GetConstructor(Type.EmptyTypes);
            List<T> list = new List<T>(table.Rows.Count);

            foreach (DataRow r in table.Rows)
            {
                T obj = (T)constructorInfo.Invoke(null);
                this.Deserialize(r, obj);
                list.Add(obj);
            }

            return list;
        }

        /// <summary>
        /// The object is built through Activator.CreateInstance, so objType needs a public
        /// parameterless constructor.
        /// </summary>
        public object Deserialize(DataRow row)
        {
            object obj = CreateObject(objType);
            this.Deserialize(row, obj);
            return obj;
        }

        private object CreateObject(Type objType)
        {
            return Activator.CreateInstance(objType);
        }

        /// <summary>
        /// A null or DBNull cell is skipped, so that member keeps the value the constructor gave
        /// it. The callback runs only after every mapped member has been set, and it gets the
        /// source row as its argument.
        /// </summary>
        private void Deserialize(DataRow row, object obj)
        {
            object value;

            foreach (KeyValuePair<MemberInfo, DataColumn> c in columns)
            {
                value = row[c.Value];
                if (value != null && !(value is DBNull))
                {
                    this.SetMemberValue(c.Key, obj, value);
                }
            }
            IDeserializationCallback deserialization = obj as IDeserializationCallback;
            if (deserialization != null) deserialization.OnDeserialization(row);
        }

        /// <summary>
        /// Each member is set inside its own try block. A failed conversion or assignment is
        /// written to the trace and the loop moves on, so one bad cell does not stop the rest of
        /// the object.
        /// </summary>
        private void SetMemberValue(MemberInfo memberInfo, object obj, object value)
        {
            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                try
                {
                    fieldInfo.SetValue(obj, ConvertValueType(memberInfo, fieldInfo.FieldType, obj, value));
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(string.Format("Deserialize {0}.{1} error:", obj.GetType().FullName, memberInfo.Name) + exception.Message);
                }
            }
            else
            {
                PropertyInfo propertyInfo = memberInfo as PropertyInfo;
                if (propertyInfo != null)
                {
                    try
                    {
                        propertyInfo.SetValue(obj, ConvertValueType(memberInfo, propertyInfo.PropertyType, obj, value), null);
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(string.Format("Deserialize {0}.{1} error:", obj.GetType().FullName, memberInfo.Name) + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a cell value into the member's type. Enums accept a name in any letter case or an
        /// underlying number: for an enum with a member Red = 2, both "red" and 2 give Red. Generic
        /// member types such as int? get the value unchanged, so the cell must already hold an
        /// assignable type. An int cell works for int?, but a long cell throws in the setter, and
        /// that error is traced.
        /// </summary>
        private object ConvertValueType(MemberInfo memberInfo, Type dataType, object obj, object value)
        {
            if (dataType == typeof(object))
            {
                return value;
            }
            // A string cell bound to a byte[] member is treated as Base64 text, which mirrors how
            // Serialize would see a string column.
            if (value is string && (dataType.IsArray && dataType == typeof(Byte[])))
            {
                value = Convert.FromBase64String((string)value);
            }
            else if (dataType.IsEnum)
            {
                if (value is string)
                {
                    value = Enum.Parse(dataType, (string)value, true);
                }
                else
                {
                    value = Enum.ToObject(dataType, value);
                }
            }
            else if (!dataType.IsGenericType)
            {
                // Convert.ChangeType handles casts such as long 5 to int 5. A string like "abc"
                // going to int throws here, and the caller catches it.
                if (value is IConvertible)
                {
                    value = Convert.ChangeType(value, dataType);
                }
                else if (dataType == typeof(string) && value is byte[])//binary data serialization
                {
                    value = Encoding.UTF8.GetString((byte[])value);
                }
            }
            return value;
        }

        /// <summary>
        /// Rows are added to the existing table, and rows already in it stay. Columns that are not
        /// in the map keep their DefaultValue in each new row.
        /// </summary>
        public DataTable Serialize<T>(IList<T> dataList)
        {
            DataRow row;
            foreach (T obj in dataList)
            {
                row = table.NewRow();
                Serialize(objType, fieldInfos, propInfos, obj, row);
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Builds the cell values from the map alone. A string member bound to a byte[] column is
        /// stored as UTF-8 bytes, which is the form ConvertValueType decodes.
        /// </summary>
        internal void Serialize(Type objType, FieldInfo[] fieldInfos, PropertyInfo[] propInfos, object obj, DataRow row)
        {
            FieldInfo fieldInfo;
            PropertyInfo propertyInfo;
            string value;
            foreach (KeyValuePair<MemberInfo, DataColumn> c in columns)
            {
                fieldInfo = c.Key as FieldInfo;
                if (fieldInfo != null)
                {
                    //binary data serialization
                    if (c.Value.DataType == typeof(byte[]) && fieldInfo.FieldType == typeof(string))
                    {
                        value = (string)fieldInfo.GetValue(obj);
                        // A null string leaves the cell at the column default rather than writing
                        // an empty byte array.
                        if (value != null)
                            row[c.Value] = Encoding.UTF8.GetBytes(value);
                    }
                    else
                    {
                        row[c.Value] = fieldInfo.GetValue(obj);
                    }
                }
                else
                {
                    propertyInfo = c.Key as PropertyInfo;
                    if (propertyInfo != null)
                    {
                        // As for fields, a string bound to a binary column is stored as UTF-8.
                        // Otherwise the value is stored as is, so its type must be accepted by the
                        // column's DataType, or the assignment throws.
                        if (c.Value.DataType == typeof(byte[]) && propertyInfo.PropertyType == typeof(string))
                        {
                            value = (string)propertyInfo.GetValue(obj, null);
                            if (value != null)
                                row[c.Value] = Encoding.UTF8.GetBytes(value);
                        }
                        else
                        {
                            row[c.Value] = propertyInfo.GetValue(obj, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A member marked NonSerialized, on itself or inherited, is skipped. An XmlAttribute name
        /// takes the place of the member name as the column key, so [XmlAttribute("id")] on Id
        /// binds to column "id". The lookup goes through the DataColumnCollection name indexer.
        /// </summary>
        private void AddExistColumn(DataTable table, MemberInfo memberInfo)
        {
            NonSerializedAttribute nonSerializedAttribute = (NonSerializedAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(NonSerializedAttribute), true);
            if (nonSerializedAttribute == null)
            {
                XmlAttributeAttribute xmlAttributeAttribute = (XmlAttributeAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(XmlAttributeAttribute), true);
                string memberColumnMappingsKey;
                if (xmlAttributeAttribute != null)
                {
                    memberColumnMappingsKey = xmlAttributeAttribute.AttributeName;
                }
                else
                {
                    memberColumnMappingsKey = memberInfo.Name;
                }

                DataColumn column = table.Columns[memberColumnMappingsKey];
                if (column != null)
                {
                    columns.Add(memberInfo, column);
                }
            }
        }

        /// <summary>
        /// Works like AddExistColumn, except that a missing column is created with the member's own
        /// type, so every member that is not NonSerialized ends up in the map.
        /// </summary>
        private void AddNewColumn(DataTable table, MemberInfo memberInfo, Type dataType)
        {
            NonSerializedAttribute nonSerializedAttribute = (NonSerializedAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(NonSerializedAttribute), true);
            if (nonSerializedAttribute == null)
            {
                XmlAttributeAttribute xmlAttributeAttribute = (XmlAttributeAttribute)Attribute.GetCustomAttribute(memberInfo, typeof(XmlAttributeAttribute), true);
                string memberColumnMappingsKey;
                if (xmlAttributeAttribute != null)
                {
                    memberColumnMappingsKey = xmlAttributeAttribute.AttributeName;
                }
                else
                {
                    memberColumnMappingsKey = memberInfo.Name;
                }

                DataColumn column = table.Columns[memberColumnMappingsKey];
                if (column == null)
                {
                    column = table.Columns.Add(memberColumnMappingsKey, dataType);
                }
                columns.Add(memberInfo, column);
            }
        }

        /// <summary>
        /// Field overload that maps each field to an existing column, if it has one.
        /// </summary>
        private void AddExistColumns(DataTable table, FieldInfo[] members)
        {
            foreach (FieldInfo fieldInfo in members)
            {
                AddExistColumn(table, fieldInfo);
            }
        }

        /// <summary>
        /// Property overload; it uses the same matching as the field overload.
        /// </summary>
        private void AddExistColumns(DataTable table, PropertyInfo[] members)
        {
            foreach (PropertyInfo propertyInfo in members)
            {
                AddExistColumn(table, propertyInfo);
            }
        }

        /// <summary>
        /// Field overload that gives each field's declared type as the type for any column it
        /// creates.
        /// </summary>
        private void AddNewColumns(DataTable table, FieldInfo[] members)
        {
            foreach (FieldInfo fieldInfo in members)
            {
                AddNewColumn(table, fieldInfo, fieldInfo.FieldType);
            }
        }

        /// <summary>
        /// Property overload that gives each property's declared type as the type for any column it
        /// creates.
        /// </summary>
        private void AddNewColumns(DataTable table, PropertyInfo[] members)
        {
            foreach (PropertyInfo propertyInfo in members)
            {
                AddNewColumn(table, propertyInfo, propertyInfo.PropertyType);
            }
        }
    }
}
