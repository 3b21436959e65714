// Stand-in for the SnmpSharpNet library (namespace SnmpSharpNet), which NuGet does not serve.
// A small SNMP v1/v2c client of its own: BER encoding over UDP, with only the members that
// src/FtpUpdate.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1 }

    public enum PduType { Get = 0xA0, Set = 0xA3 }

    public abstract class AsnType
    {
        internal abstract byte[] Encode();

        internal static AsnType Decode(byte tag, byte[] content)
        {
            switch (tag)
            {
                case Ber.IntegerTag: return new Integer32((int)Ber.ToLong(content));
                case Ber.OctetStringTag: return new OctetString(content);
                case Ber.NullTag: return new Null();
                // Only INTEGER, OCTET STRING and NULL values decode here. Any other type in a
                // reply throws NotSupportedException, such as a counter, time ticks or a v2c
                // noSuchObject marker. SnmpSharpNet decodes these into their own types.
                default: throw new NotSupportedException("SNMP value type 0x" + tag.ToString("X2"));
            }
        }
    }

    public class Integer32 : AsnType
    {
        private readonly int value;

        public Integer32(int value) { this.value = value; }

        internal override byte[] Encode() { return Ber.Integer(value); }

        public override string ToString() { return value.ToString(); }
    }

    internal class OctetString : AsnType
    {
        private readonly byte[] value;

        public OctetString(byte[] value) { this.value = value; }

        internal override byte[] Encode() { return Ber.Tlv(Ber.OctetStringTag, value); }

        public override string ToString() { return Encoding.UTF8.GetString(value); }
    }

    internal class Null : AsnType
    {
        internal override byte[] Encode() { return Ber.Tlv(Ber.NullTag); }

        public override string ToString() { return ""; }
    }

    /// <summary>
    /// This Oid does not override Equals or GetHashCode, so a dictionary returned by Get can be
    /// read only by enumerating it. A lookup with a newly built Oid finds nothing. SnmpSharpNet's
    /// Oid compares by value.
    /// </summary>
    public class Oid
    {
        private readonly long[] arcs;

        public Oid(string oid) { arcs = oid.Split('.').Select(long.Parse).ToArray(); }

        private Oid(long[] arcs) { this.arcs = arcs; }

        internal byte[] Encode()
        {
            var content = new List<byte>();
            for (int i = 1; i < arcs.Length; i++)
            {
                long arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i]; // the first two arcs share one subidentifier
                var groups = new Stack<byte>();
                groups.Push((byte)(arc & 0x7F));
                for (arc >>= 7; arc > 0; arc >>= 7)
                    groups.Push((byte)(0x80 | (arc & 0x7F)));
                content.AddRange(groups);
            }
            return Ber.Tlv(Ber.OidTag, content.ToArray());
        }

        internal static Oid Decode(byte[] content)
        {
            var arcs = new List<long>();
            long arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (byte)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                if (arcs.Count == 0) { arcs.Add(Math.Min(arc / 40, 2)); arcs.Add(arc - arcs[0] * 40); }
                else arcs.Add(arc);
                arc = 0;
            }
            return new Oid(arcs.ToArray());
        }

        public override string ToString() { return string.Join(".", arcs); }
    }

    public class Vb
    {
        public Vb(Oid oid, AsnType value) { Oid = oid; Value = value; }

        public Oid Oid { get; private set; }
        public AsnType Value { get; private set; }
    }

    public class VbCollection : List<Vb>
    {
        /// <summary>Adds a binding of the OID with a NULL value, as a Get request carries.</summary>
        public void Add(string oid) { Add(new Vb(new Oid(oid), new Null())); }
    }

    public class Pdu
    {
        /// <summary>The request type is the one of the SimpleSnmp method the PDU is handed to.</summary>
        public Pdu(PduType type) { VbList = new VbCollection(); }

        public VbCollection VbList { get; private set; }
    }

    public class SimpleSnmp
    {
        private const byte GetResponseTag = 0xA2;
        private static readonly Random random = new Random();
        private readonly string peer;
        private readonly int port;
        private readonly string community;
        private readonly int timeout;
        private readonly int retries;

        public SimpleSnmp(string peer, int port, string community, int timeout, int retries)
        {
            this.peer = peer;
            this.port = port;
            this.community = community;
            this.timeout = timeout;
            this.retries = retries;
        }

        public Dictionary<Oid, AsnType> Get(SnmpVersion version, Pdu pdu)
        {
            return Request(version, PduType.Get, pdu.VbList);
        }

        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oids)
        {
            Pdu pdu = new Pdu(PduType.Get);
            foreach (string oid in oids)
                pdu.VbList.Add(oid);
            return Get(version, pdu);
        }

        public Dictionary<Oid, AsnType> Set(SnmpVersion version, Vb[] vbs)
        {
            return Request(version, PduType.Set, vbs);
        }

        /// <summary>Sends the request up to 1 + retries times and returns the reply's bindings,
        /// or null when no reply came or the reply carries an error status.</summary>
        private Dictionary<Oid, AsnType> Request(SnmpVersion version, PduType type, IEnumerable<Vb> vbs)
        {
            int requestId;
            lock (random) requestId = random.Next(1, int.MaxValue);
            byte[] bindings = Ber.Tlv(Ber.SequenceTag, vbs.Select(vb => Ber.Tlv(Ber.SequenceTag, vb.Oid.Encode(), vb.Value.Encode())).ToArray());
            byte[] message = Ber.Tlv(Ber.SequenceTag,
                Ber.Integer((int)version),
                Ber.Tlv(Ber.OctetStringTag, Encoding.ASCII.GetBytes(community)),
                Ber.Tlv((byte)type, Ber.Integer(requestId), Ber.Integer(0), Ber.Integer(0), bindings));

            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = timeout;
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(peer), port);
                for (int attempt = 0; attempt <= retries; attempt++)
                {
                    udp.Send(message, message.Length, endpoint);
                    byte[] reply;
                    try
                    {
                        IPEndPoint from = null;
                        reply = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    Ber.Reader pdu = new Ber.Reader(new Ber.Reader(reply).Read(Ber.SequenceTag));
                    pdu.Read(Ber.IntegerTag);
                    pdu.Read(Ber.OctetStringTag);
                    Ber.Reader response = new Ber.Reader(pdu.Read(GetResponseTag));
                    if (Ber.ToLong(response.Read(Ber.IntegerTag)) != requestId)
                        continue;
                    if (Ber.ToLong(response.Read(Ber.IntegerTag)) != 0)
                        return null;
                    response.Read(Ber.IntegerTag);
                    Ber.Reader list = new Ber.Reader(response.Read(Ber.SequenceTag));
                    var result = new Dictionary<Oid, AsnType>();
                    while (!list.AtEnd)
                    {
                        Ber.Reader vb = new Ber.Reader(list.Read(Ber.SequenceTag));
                        Oid oid = Oid.Decode(vb.Read(Ber.OidTag));
                        byte tag;
                        byte[] value = vb.Read(out tag);
                        result[oid] = AsnType.Decode(tag, value);
                    }
                    return result;
                }
            }
            return null;
        }
    }

    /// <summary>The few BER rules SNMP needs: tag, length, content.</summary>
    internal static class Ber
    {
        public const byte IntegerTag = 0x02, OctetStringTag = 0x04, NullTag = 0x05, OidTag = 0x06, SequenceTag = 0x30;

        public static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            var output = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                output.Add((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                output.Add((byte)(0x80 | length.Length));
                output.AddRange(length);
            }
            output.AddRange(content);
            return output.ToArray();
        }

        public static byte[] Integer(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value).Reverse().ToArray();
            int skip = 0;
            while (skip < 3 && ((bytes[skip] == 0x00 && bytes[skip + 1] < 0x80) || (bytes[skip] == 0xFF && bytes[skip + 1] >= 0x80)))
                skip++;
            return Tlv(IntegerTag, bytes.Skip(skip).ToArray());
        }

        public static long ToLong(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (byte b in content)
                value = (value << 8) | b;
            return value;
        }

        public class Reader
        {
            private readonly byte[] data;
            private int pos;

            public Reader(byte[] data) { this.data = data; }

            public bool AtEnd { get { return pos >= data.Length; } }

            public byte[] Read(byte expectedTag)
            {
                byte tag;
                byte[] content = Read(out tag);
                if (tag != expectedTag)
                    throw new InvalidDataException("BER tag 0x" + tag.ToString("X2") + " where 0x" + expectedTag.ToString("X2") + " was expected");
                return content;
            }

            public byte[] Read(out byte tag)
            {
                tag = data[pos++];
                int length = data[pos++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                        length = (length << 8) | data[pos++];
                }
                byte[] content = new byte[length];
                Array.Copy(data, pos, content, 0, length);
                pos += length;
                return content;
            }
        }
    }
}
