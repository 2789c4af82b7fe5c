using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Draberel.Common.Attributes;
using Draberel.Common.CommonUtilities;
using Draberel.Common.Logging;
using Xunit;
using static Draberel.Common.CommonUtilities.CommonUtilities;

namespace Draberel.Common.Tests
{
    public class DataHelperTests
    {
        public class Inner
        {
            public int Depth { get; set; }
            public string Name { get; set; }
        }

        public class Outer
        {
            public string Title { get; set; }
            public int Count { get; set; }
            public Inner Inner { get; set; } = new Inner { Name = "kept" };
            [ExpandoIgnore]
            public string Secret { get; set; } = "hidden";
            public List<Inner> Items { get; set; } = new List<Inner> { new Inner { Depth = 3 } };
            public List<object> Tags { get; set; } = new List<object> { "a", 2, null };
        }

        private class FixedClock : DateTimeProvider
        {
            public override DateTime Now => new DateTime(2020, 5, 1, 12, 0, 0);
            public override DateTime UtcNow => new DateTime(2020, 5, 1, 10, 0, 0);
        }

        [Fact]
        public void ConversionHelpersParseAndCombine()
        {
            Assert.True(ChangeType<bool>(" 1 "));
            Assert.False(ChangeType<bool>("yes"));
            Assert.Equal(1.5, ChangeType<double>("1.5"));
            var guid = Guid.NewGuid();
            Assert.Equal(guid, GetGuid(guid.ToString()));
            Assert.Equal(guid, GetGuid(guid));
            Assert.Null(GetGuid("nope"));
            Assert.False(IsGuid(null));
            Assert.Equal(12, GetInt32("12"));
            Assert.Null(GetInt32("1.5"));
            Assert.Equal("api/v1/items", UrlCombine("api/", "/v1/", "items"));
            Assert.Equal("/root/leaf/", UrlCombine("/root/", null, "/leaf/"));
            Assert.Throws<ArgumentNullException>(() => UrlCombine(null));
        }

        [Fact]
        public void ExpandoObjectLeavesOutIgnoredProperties()
        {
            var expando = (IDictionary<string, object>)ConvertToExpandoObject(new Outer { Title = "t", Count = 2 });
            Assert.Equal("t", expando["Title"]);
            Assert.Equal(2, expando["Count"]);
            Assert.False(expando.ContainsKey("Secret"));
            Assert.Equal("kept", ((IDictionary<string, object>)expando["Inner"])["Name"]);
            var item = (IDictionary<string, object>)((IEnumerable<object>)expando["Items"]).Single();
            Assert.Equal(3, item["Depth"]);
            Assert.Equal(new object[] { "a", 2, null }, (IEnumerable<object>)expando["Tags"]);
        }

        [Fact]
        public void PopulateObjectFillsNestedObjectsInPlace()
        {
            var target = new Outer { Title = "old", Count = 1 };
            var inner = target.Inner;
            JsonUtilities.PopulateObject(target, "{\"Title\":\"new\",\"Inner\":{\"Depth\":5},\"Unknown\":1}");
            Assert.Equal("new", target.Title);
            Assert.Equal(1, target.Count);
            Assert.Same(inner, target.Inner);
            Assert.Equal(5, inner.Depth);
            Assert.Equal("kept", inner.Name);

            target.Inner = null;
            JsonUtilities.PopulateObject(target, "{\"Inner\":{\"Depth\":\"6\"},\"Items\":[{\"Depth\":1},{\"Depth\":2}],\"Tags\":null}",
                new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString });
            Assert.Equal(6, target.Inner.Depth);
            Assert.Equal(new[] { 1, 2 }, target.Items.Select(i => i.Depth));
            Assert.Null(target.Tags);
        }

        [Fact]
        public void UnwrapPeelsWrappersAndCanCopyTheirData()
        {
            var inner = new InvalidOperationException("inner");
            inner.Data["Same"] = "inner";
            var outer = new AggregateException(new System.Reflection.TargetInvocationException(inner));
            outer.Data["Same"] = "outer";
            outer.Data["Extra"] = 1;

            Assert.Same(inner, outer.Unwrap());
            Assert.False(inner.Data.Contains("Extra"));
            Assert.Same(inner, outer.Unwrap(true));
            Assert.Equal(1, inner.Data["Extra"]);
            Assert.Equal("inner", inner.Data["Same"]);
            var lone = new AggregateException();
            Assert.Same(lone, lone.Unwrap(true));
        }

        [Fact]
        public void LinkedListAddsRangesKeepingTheirOrder()
        {
            var list = new LinkedList<int>(new[] { 3 });
            list.AddRangeFirst(new[] { 1, 2 });
            list.AddRangeLast(new[] { 4, 5 });
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, list);
        }

        [Fact]
        public void SequentialGuidIncrementsWithCarry()
        {
            var guid = new SequentialGuid(Guid.Empty);
            guid++;
            Assert.Equal("01000000-0000-0000-0000-000000000000", guid.ToString());
            var carry = new SequentialGuid(new Guid("ff000000-0000-0000-0000-000000000000"));
            carry++;
            Assert.Equal("00010000-0000-0000-0000-000000000000", carry.ToString());
        }

        [Fact]
        public void LogBufferOverwritesTheOldestEntry()
        {
            var buffer = new LogBuffer(3);
            Assert.Null(buffer.Pop());
            for (int i = 0; i < 4; i++)
                buffer.Add(new LogContext { Message = "m" + i });
            Assert.Equal(3, buffer.Count);
            Assert.Equal(new[] { "m1", "m2", "m3" }, new[] { buffer.Pop(), buffer.Pop(), buffer.Pop() }.Select(c => c.Message));
            Assert.Equal(0, buffer.Count);
            for (int i = 0; i < 4; i++)
                buffer.Add(new LogContext { Message = "w" + i });
            buffer.BufferSize = 5;
            Assert.Equal(3, buffer.Count);
            Assert.Equal(new[] { "w1", "w2", "w3" }, new[] { buffer.Pop(), buffer.Pop(), buffer.Pop() }.Select(c => c.Message));
            Assert.Null(buffer.Pop());
            buffer.BufferSize = 3;
            buffer.Add(new LogContext { Message = "a" });
            buffer.Add(new LogContext { Message = "b" });
            buffer.BufferSize = 1;
            Assert.Equal(0, buffer.Count);
        }

        [Fact]
        public void LogContextCloneKeepsItsFields()
        {
            var context = new LogContext { LogType = LogType.Warn, Message = "m", Method = "Run", StackTrace = "at Run()", Ignore = true, LogObject = new JsonLogObject(new { A = 1 }) };
            var clone = context.Clone(true);
            Assert.Equal(new object[] { LogType.Warn, "m", "Run", "at Run()", true }, new object[] { clone.LogType, clone.Message, clone.Method, clone.StackTrace, clone.Ignore });
            Assert.Null(((JsonLogObject)clone.LogObject).Content);
        }

        [Fact]
        public void SqlDateTimesAreClampedAndEmptyValuesRecognised()
        {
            Assert.Equal(new DateTime(1800, 1, 1), DataUtilities.NormalizeSQLDateTime(new DateTime(1700, 1, 1)));
            Assert.Equal(new DateTime(2999, 12, 31, 23, 59, 59), DataUtilities.NormalizeSQLDateTime(DateTime.MaxValue));
            Assert.Equal(new DateTime(2000, 1, 1), DataUtilities.NormalizeSQLDateTime(new DateTime(2000, 1, 1)));
            Assert.Null(DataUtilities.NormalizeSQLDateTime(null));
            Assert.True(DataUtilities.IsDbNullOrEmpty(DBNull.Value));
            Assert.True(DataUtilities.IsDbNullOrEmpty(""));
            Assert.False(DataUtilities.IsDbNullOrEmpty(0));
        }

        [Fact]
        public void DataTableSchemaListsTheDefinitionInOrder()
        {
            var table = new SerializableDataTable();
            table.Definition.Add("Id", "int");
            table.Definition.Add("Name", "string");
            Assert.Equal(new[] { "Id:int", "Name:string" }, table.Schema);
            table.Definition = null;
            Assert.Null(table.Schema);
        }

        [Fact]
        public void StructuralComparerComparesArraysByElement()
        {
            var comparer = StructuralEqualityComparer<int[]>.Default;
            Assert.Same(comparer, StructuralEqualityComparer<int[]>.Default);
            Assert.True(comparer.Equals(new[] { 1, 2 }, new[] { 1, 2 }));
            Assert.False(comparer.Equals(new[] { 1, 2 }, new[] { 2, 1 }));
            Assert.Equal(comparer.GetHashCode(new[] { 1, 2 }), comparer.GetHashCode(new[] { 1, 2 }));
            var set = new HashSet<int[]>(comparer) { new[] { 1 }, new[] { 1 } };
            Assert.Single(set);
        }

        [Fact]
        public void DateTimeProviderCanBeReplacedAndReset()
        {
            try
            {
                DateTimeProvider.Current = new FixedClock();
                Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0), DateTimeProvider.Current.Now);
                Assert.Equal(new DateTime(2020, 5, 1, 10, 0, 0), DateTimeProvider.Current.UtcNow);
                Assert.Throws<ArgumentNullException>(() => DateTimeProvider.Current = null);
            }
            finally
            {
                DateTimeProvider.ResetToDefault();
            }
            Assert.IsType<DefaultDateTimeProvider>(DateTimeProvider.Current);
        }
    }
}
