// Stand-in for the Box service: a small multipart/form-data parser for the upload calls (binary file parts).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BoxService
{
    /// <summary>One part of a multipart/form-data body.</summary>
    public class Part
    {
        public string Name, FileName, ContentType;
        public byte[] Data;
    }

    public static class Multipart
    {
        static readonly Regex Param = new Regex("(?<k>[\\w*-]+)\\s*=\\s*(?:\"(?<v>[^\"]*)\"|(?<v>[^;]*))");

        /// <summary>Splits the body by the boundary named in the Content-Type; null when it is not multipart.</summary>
        public static List<Part> Parse(byte[] body, string contentType)
        {
            if (contentType == null || !contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) return null;
            string boundary = null;
            foreach (Match m in Param.Matches(contentType))
                if (m.Groups["k"].Value.Equals("boundary", StringComparison.OrdinalIgnoreCase)) boundary = m.Groups["v"].Value.Trim();
            if (string.IsNullOrEmpty(boundary)) return null;
            var delim = Encoding.ASCII.GetBytes("--" + boundary);
            var parts = new List<Part>();
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                pos += delim.Length;
                if (pos + 1 < body.Length && body[pos] == '-' && body[pos + 1] == '-') break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), pos);
                if (headEnd < 0) break;
                var part = new Part();
                foreach (var line in Encoding.UTF8.GetString(body, pos, headEnd - pos).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) part.ContentType = value;
                    else if (name.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                        foreach (Match m in Param.Matches(value))
                        {
                            if (m.Groups["k"].Value == "name") part.Name = m.Groups["v"].Value;
                            else if (m.Groups["k"].Value == "filename") part.FileName = m.Groups["v"].Value;
                        }
                }
                int start = headEnd + 4, end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + boundary), start);
                if (end < 0) break;
                part.Data = new byte[end - start];
                Buffer.BlockCopy(body, start, part.Data, 0, part.Data.Length);
                parts.Add(part);
                pos = end + 2;
            }
            return parts;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
