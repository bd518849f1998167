/*
 * Checks the serialization library's round trips and failures. A Sample record with nullable,
 * enum, date, decimal, Guid, byte-array, collection and nested members is serialized, deserialized
 * and compared member by member. Other tests expect truncated or padded bytes to raise
 * BytesCorruptedException, and GetCustomType to resolve an assembly-qualified name or throw
 * NinjaDbProException with the name filled into the given format. Encryption must round-trip under
 * two key and block sizes and reject a wrong password. Compression must shrink repetitive input
 * and restore it. Each test builds its own instances and shares only the read-only Data bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TortaliaSoftware.Serialization;
using Xunit;

namespace TortaliaSoftware.NinjaDatabasePro.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Dark is given 7 rather than its position 1, so the round trip is checked with a value
        /// that differs from the declaration order.
        /// </summary>
        public enum Shade { Light, Dark = 7 }

        public class Part
        {
            public string Name;
        }

        public class Sample
        {
            public long Id { get; set; }
            public int? Count { get; set; }
            public int? Missing;
            public Shade Shade;
            public DateTime When { get; set; }
            public decimal Price;
            public Guid Key;
            public byte[] Blob;
            public string Empty;
            public List<string> Tags;
            public Dictionary<string, int> Map;
            public Part Part;
            /// <summary>
            /// The record test expects Scratch and Children back as null, so members marked
            /// IgnoreColumn or ForeignKey(Child) are not carried in the bytes.
            /// </summary>
            [IgnoreColumn] public string Scratch { get; set; }
            [ForeignKey(Relationship.Child)] public List<Part> Children { get; set; }
        }

        /// <summary>
        /// Fifty ASCII bytes is more than one block at either tested block size (16 or 24 bytes).
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("a record long enough to span several cipher blocks");

        [Fact]
        public void RecordRoundTripsWithoutIgnoredAndForeignKeyMembers()
        {
            var sample = new Sample
            {
                Id = 9, Count = 3, Shade = Shade.Dark, When = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Price = 1.25m, Key = Guid.NewGuid(), Blob = new byte[] { 1, 2 }, Tags = new List<string> { "a", null },
                Map = new Dictionary<string, int> { { "x", 1 } }, Part = new Part { Name = "p" },
                Scratch = "not stored", Children = new List<Part> { new Part() }
            };

            var copy = new Serializer().Deserialize<Sample>(new Serializer().Serialize(sample));

            Assert.Equal(9, copy.Id);
            Assert.Equal(3, copy.Count);
            // Missing and Empty are never set, so null must come back as null rather than a
            // default or empty value.
            Assert.Null(copy.Missing);
            Assert.Equal(Shade.Dark, copy.Shade);
            Assert.Equal(sample.When, copy.When);
            // DateTime equality compares ticks only, so Kind needs its own check.
            Assert.Equal(DateTimeKind.Utc, copy.When.Kind);
            Assert.Equal(1.25m, copy.Price);
            Assert.Equal(sample.Key, copy.Key);
            Assert.Equal(sample.Blob, copy.Blob);
            Assert.Null(copy.Empty);
            Assert.Equal(sample.Tags, copy.Tags);
            Assert.Equal(1, copy.Map["x"]);
            Assert.Equal("p", copy.Part.Name);
            Assert.Null(copy.Scratch);
            Assert.Null(copy.Children);
        }

        [Fact]
        public void DamagedBytesThrowBytesCorrupted()
        {
            var bytes = new Serializer().Serialize(new Sample { Tags = new List<string> { "a" } });

            // Both one byte too few and one trailing zero byte too many must be detected.
            Assert.Throws<BytesCorruptedException>(() => new Serializer().Deserialize<Sample>(bytes.Take(bytes.Length - 1).ToArray()));
            Assert.Throws<BytesCorruptedException>(() => new Serializer().Deserialize<Sample>(bytes.Concat(new byte[] { 0 }).ToArray()));
        }

        [Fact]
        public void MissingStoredTypeFailsWithTheGivenMessage()
        {
            Assert.Equal(typeof(Sample), Serializer.GetCustomType(typeof(Sample).AssemblyQualifiedName, "{0}"));

            var ex = Assert.Throws<NinjaDbProException>(() => Serializer.GetCustomType("Gone.Customer, Gone", "Missing type: {0}"));
            Assert.Equal("Missing type: Gone.Customer, Gone", ex.Message);
        }

        [Theory]
        [InlineData(128, 128)]
        [InlineData(256, 192)]
        public void EncryptionRoundTripsAndRefusesWrongPassword(int keySize, int blockSize)
        {
            var encryption = new Encryption { KeySize = keySize, BlockSize = blockSize };

            var encrypted = encryption.EncryptBytes(Data, "secret");

            Assert.NotEqual(Data, encrypted);
            Assert.Equal(Data, encryption.DecryptBytes(encrypted, "secret"));
            // A wrong password must fail with CryptographicException rather than return other
            // bytes.
            Assert.Throws<CryptographicException>(() => encryption.DecryptBytes(encrypted, "wrong"));
        }

        [Fact]
        public void CompressionRoundTrips()
        {
            var compression = new Compression();
            // Twenty copies of the 50-byte Data make 1000 highly repetitive bytes, so the
            // compressed form should be shorter.
            var data = Enumerable.Repeat(Data, 20).SelectMany(b => b).ToArray();

            var compressed = compression.CompressBytes(data);

            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, compression.DecompressBytes(compressed));
        }
    }
}
