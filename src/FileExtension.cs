/*
 * Keeps the last entered download address in Novelconfig.ini beside the executable and reads it
 * back at start-up. It also reads pattern settings from Regexconfig.ini in the same folder.
 * ReadConfig returns one entry per non-empty line, and ConfigRegex turns an entry into a pattern
 * array by splitting it on commas.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;

namespace PartialNovel
{
    public class FileExtension
    {
        public static void Update(string content)
        {
            // FileMode.Create empties an existing file, so only the latest content is kept,
            // followed by the line break that WriteLine adds.
            using (var fs = new FileStream(AppDomain.CurrentDomain.BaseDirectory + @"Novelconfig.ini", FileMode.Create, FileAccess.ReadWrite))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine(content);
                    sw.Close();
                }
                fs.Close();
            }
        }

        public static List<string> ReadConfig()
        {
            var data = string.Empty;
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Regexconfig.ini")) return null;
            using (var sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + @"Regexconfig.ini", Encoding.Default))
            {
                data = sr.ReadToEnd();
                sr.Close();
            }
            // Splitting on both '\r' and '\n' leaves an empty string inside each CRLF, which the
            // Where drops. Each remaining line must contain '@', and only the text between its
            // first and second '@' is kept, e.g. "content@a,b" gives "a,b".
            var contexts = data.Split('\r', '\n');
            var list = contexts.Where(q => q.Length > 0).Select(q => q.Split('@')[1]).ToList();
            return list;
        }
        public static string[] ConfigRegex(string text)
        {
            return text.Split(',');
        }
        public static string Read()
        {
            var context = string.Empty;
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Novelconfig.ini")) return context;
            using (var sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + @"Novelconfig.ini", Encoding.GetEncoding("utf-8")))
            {
                context = sr.ReadToEnd();
                sr.Close();
            }
            return context;
        }
    }

}
