// Stands in for SQL Server's Windows sign-in: answers SPNEGO/NTLMSSP NEGOTIATE with a CHALLENGE, reads who AUTHENTICATE names.
using System.Text;

static class Ntlm
{
    static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");
    static readonly byte[] NtlmOid = { 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };

    // The NTLMSSP message inside a token (raw or wrapped in SPNEGO).
    static int Find(byte[] token) => token.AsSpan().IndexOf(Signature);

    static byte[] Der(int tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        var len = body.Length < 128 ? new[] { (byte)body.Length }
            : body.Length < 256 ? new byte[] { 0x81, (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
        return new[] { (byte)tag }.Concat(len).Concat(body).ToArray();
    }

    public static byte[] Challenge(byte[] token)
    {
        int at = Find(token);
        uint clientFlags = at >= 0 ? BitConverter.ToUInt32(token, at + 12) : 0;
        const uint supported = 0x1 | 0x4 | 0x10 | 0x20 | 0x200 | 0x8000 | 0x80000 | 0x02000000 | 0x20000000 | 0x40000000 | 0x80000000;
        uint flags = (clientFlags & supported) | 0x1 | 0x200 | 0x10000 | 0x800000; // unicode, NTLM, target type domain, target info
        string domain = Environment.MachineName.ToUpperInvariant();
        byte[] target = Encoding.Unicode.GetBytes(domain);
        var info = new MemoryStream();
        void Av(int id, byte[] v) { info.Write(BitConverter.GetBytes((ushort)id)); info.Write(BitConverter.GetBytes((ushort)v.Length)); info.Write(v); }
        Av(2, target); Av(1, target);
        Av(4, Encoding.Unicode.GetBytes(domain.ToLowerInvariant())); Av(3, Encoding.Unicode.GetBytes(domain.ToLowerInvariant()));
        Av(7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()));
        Av(0, new byte[0]);
        byte[] ti = info.ToArray();
        var m = new MemoryStream();
        m.Write(Signature); m.Write(BitConverter.GetBytes(2));
        m.Write(BitConverter.GetBytes((ushort)target.Length)); m.Write(BitConverter.GetBytes((ushort)target.Length)); m.Write(BitConverter.GetBytes(56));
        m.Write(BitConverter.GetBytes(flags));
        m.Write(Guid.NewGuid().ToByteArray(), 0, 8); // server challenge
        m.Write(new byte[8]);
        m.Write(BitConverter.GetBytes((ushort)ti.Length)); m.Write(BitConverter.GetBytes((ushort)ti.Length)); m.Write(BitConverter.GetBytes(56 + target.Length));
        m.Write(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 15 }); // version
        m.Write(target); m.Write(ti);
        byte[] challenge = m.ToArray();
        if (at == 0) return challenge;
        // SPNEGO negTokenResp: accept-incomplete, NTLMSSP, the challenge
        return Der(0xA1, Der(0x30, Der(0xA0, Der(0x0A, new byte[] { 1 })), Der(0xA1, Der(0x06, NtlmOid)), Der(0xA2, Der(0x04, challenge))));
    }

    // DOMAIN\user from an AUTHENTICATE message.
    public static string User(byte[] token)
    {
        int at = Find(token);
        if (at < 0) return "?";
        // The domain and user names are read from AUTHENTICATE without checking its response
        // against the challenge, unlike SQL Server, which refuses a sign-in whose response does
        // not verify.
        string Field(int f) => Encoding.Unicode.GetString(token, at + BitConverter.ToInt32(token, at + f + 4), BitConverter.ToUInt16(token, at + f));
        return Field(28) + "\\" + Field(36);
    }
}
