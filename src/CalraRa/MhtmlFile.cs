/*
 * Builds an MHTML document, a multipart/related MIME body, from files. Add copies each file into a
 * private temporary directory and records it as an attachment of an in-memory MailMessage. Save
 * then writes every attachment as a base64 part whose Content-Location sits under BASE_URI, so
 * parts can refer to one another by that address. The finalizer disposes the message and deletes
 * the temporary directory.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Mail;
using System.Collections.Generic;
namespace CalraRa
{
  class MhtmlFile
  {
    private const string BASE_URI = "reportmaking";
    private Random _random;

    public MailMessage MhtmlMessage { get; private set; }
    public string WorkingDirectory { get; private set; }

    public MhtmlFile()
    {
      _random = new Random();

      this.MhtmlMessage = new MailMessage();
      // A 64-letter random name under the system temp path keeps instances apart; the directory is
      // created at once so that Add can copy into it.
      this.WorkingDirectory = Path.Combine(Path.GetTempPath(), GetRandomString(64));
      Directory.CreateDirectory(this.WorkingDirectory);
    }

    /// <summary>
    /// Disposing the message first releases the attachment streams before the directory is deleted;
    /// any error here is swallowed, and the directory can remain.
    /// </summary>
    ~MhtmlFile()
    {
      try
      {
        this.MhtmlMessage.Dispose();
        Directory.Delete(this.WorkingDirectory, true);
      }
      catch
      {
      }
    }

    /// <summary>
    /// The &amp; is replaced first, so the ampersands of entities added later are not escaped
    /// again; "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
    /// </summary>
    public static string ToEscapeString(string str)
    {
      return str.Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\"", "&quot;");
    }

    public void Add(string filepath, string mediaType)
    {
      string srcfile
        = Path.Combine(this.WorkingDirectory, Path.GetFileName(filepath));
      // Only the file name is kept, so File.Copy throws when a file with the same name has already
      // been added.
      File.Copy(filepath, srcfile);

      // Adds are serialized on the attachment collection.
      lock (this.MhtmlMessage.Attachments)
        this.MhtmlMessage.Attachments.Add(new Attachment(srcfile, mediaType));
    }

    public void Save(string filepath)
    {
      // Part bodies are base64, so only header text such as attachment names depends on the system
      // default encoding used here.
      StreamWriter writer = new StreamWriter(
          new FileStream(filepath, FileMode.Create), System.Text.Encoding.Default);
      writer.Write(ToMhtml(this.MhtmlMessage));
      writer.Close();
    }

    private string ToMhtml(MailMessage msg)
    {
      StringBuilder buffer = new StringBuilder();
      // A 36-letter random suffix keeps the boundary from appearing inside the base64 bodies.
      string boundary = "----=" + GetRandomString(36);
      
      // ヘッダ生成
      buffer.Append("Date: ");
      // The en-US culture keeps the day and month names in English, whatever the machine's
      // culture.
      buffer.Append(DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz",
                                          System.Globalization.CultureInfo.GetCultureInfo("en-US")));
      buffer.Append("\n");
      buffer.Append("MIME-Version: 1.0\n");
      buffer.Append("Content-Type: multipart/related; type=\"text/html\"; boundary=\"");
      buffer.Append(boundary);
      buffer.Append("\"\n");
      buffer.Append("\n");
      
      // リソース生成
      foreach (Attachment attachment in msg.Attachments)
      {
        buffer.Append("--");
        buffer.Append(boundary);
        buffer.Append("\n");
        
        // Both branches write the same Content-Type and base64 transfer-encoding headers.
        switch (attachment.ContentType.MediaType)
        {
          case "text/html":
          case "text/plain":
          case "text/css":
            buffer.Append("Content-Type: ");
            buffer.Append(attachment.ContentType.MediaType);
            buffer.Append("\n");
            buffer.Append("Content-Transfer-Encoding: base64\n");
            break;
          default:
            buffer.Append("Content-Type: ");
            buffer.Append(attachment.ContentType.MediaType);
            buffer.Append("\n");
            buffer.Append("Content-Transfer-Encoding: base64\n");
            break;
        }
        buffer.Append("Content-Location: http://");
        buffer.Append(BASE_URI);
        buffer.Append("/");
        buffer.Append(attachment.Name);
        buffer.Append("\n");
        buffer.Append("\n");

        List<byte> bufferBytes = new List<byte>();
        while (true)
        {
          // Reads byte by byte from the stream's current position to its end.
          int buf = attachment.ContentStream.ReadByte();
          if (buf < 0)
            break;
          bufferBytes.Add((byte)buf);
        }
        byte[] bufferByteArray = bufferBytes.ToArray();
        
        switch (attachment.ContentType.MediaType)
        {
          case "text/html":
          case "text/plain":
          case "text/css":
            // Text parts go through a UTF-8 to UTF-8 conversion before base64; other media types
            // are encoded as read.
            byte[] utf8 = Encoding.Convert(Encoding.UTF8, Encoding.UTF8, bufferByteArray);
            byte[] base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(utf8));
            for (int i = 0; i < base64.Length; ++i)
            {
              // A newline goes before every 76th character: 200 base64 characters give lines of
              // 76, 76 and 48.
              if (i > 0 && i % 76 == 0)
                buffer.Append("\n");
              buffer.Append((char)base64[i]);
            }
            break;
          default:
            byte[] bufferBase64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(bufferByteArray));
            for (int i = 0; i < bufferBase64.Length; ++i)
            {
              if (i > 0 && i % 76 == 0)
                buffer.Append("\n");
              buffer.Append((char)bufferBase64[i]);
            }
            break;
        }
        
        buffer.Append("\n");
        buffer.Append("\n");
      }
      
      // The boundary followed by "--" closes the multipart body.
      buffer.Append("--");
      buffer.Append(boundary);
      buffer.Append("--");
      
      return buffer.ToString();
    }

    /// <summary>
    /// The upper bound of Next is exclusive, so each character falls in 0x41..0x5A, an uppercase
    /// ASCII letter.
    /// </summary>
    private string GetRandomString(uint strlen)
    {
      StringBuilder buffer = new StringBuilder();
      for (uint i = 0; i < strlen; ++i)
        buffer.Append((char)this._random.Next(0x41, 0x5B));
      return buffer.ToString();
    }
  }
}
