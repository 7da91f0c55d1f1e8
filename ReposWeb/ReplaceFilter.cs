using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Response filter of the master pages: holds the whole page and, when it is closed, replaces each
/// key of replaceList (a placeholder in the markup, as a whole word) with its value before passing
/// the page on.
/// The page is read and written as UTF-8, the site's response encoding.
/// </summary>
public class ReplaceFilter : Stream
{
    public Dictionary<string, string> replaceList = new Dictionary<string, string>();
    private readonly Stream FInner;
    private readonly MemoryStream FPage = new MemoryStream();

    public ReplaceFilter(Stream AnInner)
    {
        FInner = AnInner;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        FPage.Write(buffer, offset, count);
    }

    public override void Close()
    {
        string APage = Encoding.UTF8.GetString(FPage.ToArray());
        foreach (KeyValuePair<string, string> AnItem in replaceList)
            APage = Regex.Replace(APage, @"\b" + AnItem.Key + @"\b", AnItem.Value.Replace("$", "$$"));
        byte[] AData = Encoding.UTF8.GetBytes(APage);
        FInner.Write(AData, 0, AData.Length);
        FInner.Close();
        base.Close();
    }

    public override void Flush() { }
    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return FPage.Length; } }
    public override long Position { get { return FPage.Position; } set { throw new NotSupportedException(); } }
    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
}
