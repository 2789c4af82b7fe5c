/*
 * Holds table data in a shape the data contract serializer can write: a named set of tables, each
 * with an ordered column definition, a derived schema list and rows stored as string arrays.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;

namespace Draberel.Common
{
    [DataContract]
    public class SerializableDataSet
    {
        [DataMember]
        public string DataSetName { get; set; }
        [DataMember]
        public List<SerializableDataTable> DataTables { get; set; }

        public SerializableDataSet()
        {
            DataTables = new List<SerializableDataTable>();
        }
    }

    [DataContract]
    public class SerializableDataTable
    {
        [DataMember]
        public string TableName { get; set; }
        [DataMember]
        public OrderedDictionary Definition { get; set; }
        [DataMember]
        public List<string> Schema
        {
            get
            {
                // Each read builds a new list of key:value strings in the definition's insertion
                // order, so an entry Id with value Int32 gives Id:Int32, and changes to the
                // returned list are lost.
                if (Definition != null)
                {
                    var ret = new List<string>(Definition.Count);
                    foreach (System.Collections.DictionaryEntry item in Definition)
                        ret.Add($"{item.Key}:{item.Value}");
                    return ret;
                }
                return null;
            }
            // The data contract serializer needs a setter; what it reads is dropped, because the
            // schema always follows Definition, which is serialized too.
            private set { }
        }

        [DataMember]
        public List<string[]> Data { get; set; }

        public SerializableDataTable()
        {
            // The data contract serializer does not run constructors, so these empty collections
            // exist only for instances created in code.
            Definition = new OrderedDictionary();
            Data = new List<string[]>();
        }
    }
}
