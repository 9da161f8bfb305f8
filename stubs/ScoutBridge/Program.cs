// Stand-in for the Scout bridge, which reads the game's local cache. That cache can't be had
// here, so a plain text file beside this program, opponents.txt, stands in for it: each line
// appended to it is one opponent's platform, written to stdout at once as one JSON object. It
// runs until it is killed.
using System;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ScoutBridge
{
    private static void Main()
    {
        string cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opponents.txt");
        if (!File.Exists(cache)) File.WriteAllText(cache, "");
        JavaScriptSerializer json = new JavaScriptSerializer();
        using (FileStream file = new FileStream(cache, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(file))
        {
            // Only lines appended from now on are opponents of this session.
            file.Seek(0, SeekOrigin.End);
            Console.WriteLine(json.Serialize(new { platform = (string)null, status = "Waiting for the next opponent" }));
            string pending = "";
            while (true)
            {
                string chunk = reader.ReadToEnd();
                if (chunk.Length == 0) { Thread.Sleep(200); continue; }
                pending += chunk;
                // A line counts once its newline has been written.
                for (int end = pending.IndexOf('\n'); end >= 0; end = pending.IndexOf('\n'))
                {
                    string platform = pending.Substring(0, end).Trim(); pending = pending.Substring(end + 1);
                    if (platform.Length > 0) Console.WriteLine(json.Serialize(new { platform = platform, status = "Opponent detected" }));
                }
            }
        }
    }
}
