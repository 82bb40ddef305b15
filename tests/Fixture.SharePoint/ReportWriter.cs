/*
 * Uses only framework types, not SharePoint ones; each method works on its arguments alone and
 * keeps no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fixture.SharePoint
{
    public class ReportWriter
    {
        public int TotalLength(IEnumerable<string> titles)
        {
            int total = 0;
            foreach (string title in titles)
            {
                total += title.Length;
            }
            return total;
        }

        public void Write(string path, string text)
        {
            StreamWriter writer = new StreamWriter(path);
            try
            {
                writer.Write(text);
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // This runs after a caught IOException too, so the file is closed either way; an
                // exception from the StreamWriter constructor comes before the try and escapes.
                writer.Dispose();
            }
        }

        public string Describe(string title)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Report: ");
            builder.Append(title);
            return builder.ToString();
        }

        public int CountDown(int start)
        {
            int steps = 0;
            // The loop runs start times, so CountDown(3) returns 3; a start of zero or below skips
            // it and returns 0.
            while (start > 0)
            {
                start--;
                steps++;
            }
            return steps;
        }
    }
}
