/*
 * Builds a small MaxMind DB file so geolocation lookups can run against known networks. Add queues
 * each "address/prefix" string with its data map. Write encodes every map into a data section and
 * threads each network's bits through a binary tree whose leaves point into that section. It then
 * writes the tree, a 16-byte zero separator, the data and the metadata, in that order. Encode
 * serializes both the data maps and the metadata map.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace SecurityNotifications.Tests;

/// <summary>
/// Writes a tiny MaxMind DB file (IPv4 search tree with 24-bit records, a data section, metadata),
/// so the geolocation tests need no downloaded database.
/// </summary>
internal sealed class MmdbWriter(string databaseType, DateTimeOffset built)
{
    private readonly List<(byte[] Network, int Prefix, Dictionary<string, object> Data)> _networks = [];

    public MmdbWriter Add(string cidr, Dictionary<string, object> data)
    {
        var parts = cidr.Split('/');
        _networks.Add((IPAddress.Parse(parts[0]).GetAddressBytes(), int.Parse(parts[1]), data));
        return this;
    }

    public void Write(string path)
    {
        var data = new MemoryStream();
        // Each node is [bit 0, bit 1]. A value of -1 is an empty branch, and a leaf stores -2 -
        // offset, so data offset 10 becomes -12. Node 0 is the root.
        var tree = new List<long[]> { new long[] { -1, -1 } };
        foreach (var (network, prefix, record) in _networks)
        {
            var offset = data.Length;
            Encode(data, record);
            var node = 0;
            for (var bit = 0; bit < prefix; bit++)
            {
                // Bits run from the most significant end: bit 0 is the top bit of the first byte,
                // and bit 9 is bit 6 of the second byte.
                var side = (network[bit / 8] >> (7 - (bit % 8))) & 1;
                if (bit == prefix - 1)
                {
                    tree[node][side] = -2 - offset;
                }
                else
                {
                    if (tree[node][side] == -1)
                    {
                        tree.Add([-1, -1]);
                        tree[node][side] = tree.Count - 1;
                    }

                    node = (int)tree[node][side];
                }
            }
        }

        var count = tree.Count;
        var file = new MemoryStream();
        foreach (var record in tree.SelectMany(n => n))
        {
            // Empty branches become the node count, which readers treat as no match. Leaves become
            // count + 16 + offset because data pointers skip the 16-byte separator, so with 3
            // nodes, offset 10 gives 29.
            var value = record == -1 ? count : record <= -2 ? count + 16 + (-2 - record) : record;
            // Each record takes three big-endian bytes, so a node takes six, left then right.
            file.Write([(byte)(value >> 16), (byte)(value >> 8), (byte)value]);
        }

        file.Write(new byte[16]);
        data.WriteTo(file);
        file.Write([0xAB, 0xCD, 0xEF]);
        file.Write(Encoding.ASCII.GetBytes("MaxMind.com"));
        Encode(file, new Dictionary<string, object>
        {
            ["node_count"] = (uint)count,
            ["record_size"] = (ushort)24,
            ["ip_version"] = (ushort)4,
            ["database_type"] = databaseType,
            ["languages"] = new object[] { "en" },
            ["binary_format_major_version"] = (ushort)2,
            ["binary_format_minor_version"] = (ushort)0,
            ["build_epoch"] = (ulong)built.ToUnixTimeSeconds(),
            ["description"] = new Dictionary<string, object> { ["en"] = "test" },
        });
        File.WriteAllBytes(path, file.ToArray());
    }

    /// <summary>
    /// The control byte's top three bits hold the type and the low five hold the size. Only the
    /// listed CLR types write bytes and any other type writes nothing, so data maps must use
    /// exactly these types, for example double and not float.
    /// </summary>
    private static void Encode(Stream s, object value)
    {
        switch (value)
        {
            case string text:
                // A 40-byte string writes 0x5D (type 2, size 29), then 11, for 29 + 11.
                var bytes = Encoding.UTF8.GetBytes(text);
                // Sizes from 29 take one extra byte.
                s.Write(bytes.Length < 29 ? [(byte)((2 << 5) | bytes.Length)] : [(2 << 5) | 29, (byte)(bytes.Length - 29)]);
                s.Write(bytes);
                break;
            case double number:
                s.WriteByte((3 << 5) | 8);
                var d = new byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(d, number);
                s.Write(d);
                break;
            case ushort u16:
                s.WriteByte((5 << 5) | 2);
                s.Write([(byte)(u16 >> 8), (byte)u16]);
                break;
            case uint u32:
                s.WriteByte((6 << 5) | 4);
                var b = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(b, u32);
                s.Write(b);
                break;
            case ulong u64:
                // Unsigned 64-bit is type 9, which does not fit in three bits, so the control byte
                // carries type 0 with size 8 and the next byte holds 9 - 7.
                s.Write([8, 9 - 7]);
                var l = new byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(l, u64);
                s.Write(l);
                break;
            case Dictionary<string, object> map:
                s.WriteByte((byte)((7 << 5) | map.Count));
                foreach (var (key, item) in map)
                {
                    Encode(s, key);
                    Encode(s, item);
                }

                break;
            case object[] array:
                s.Write([(byte)array.Length, 11 - 7]);
                foreach (var item in array)
                {
                    Encode(s, item);
                }

                break;
        }
    }
}
