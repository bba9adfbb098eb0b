using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program's logs and the stand-in page's input and output are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSARIX.VPN.Tests
{
    /// <summary>
    /// Plays the person at the stand-in WebView2: types lines as the page and reads what the
    /// program sends it on standard output.
    /// </summary>
    internal static class Page
    {
        private static readonly BlockingCollection<string> _typed = new BlockingCollection<string>();
        private static readonly StringWriter _output = new StringWriter();

        static Page()
        {
            Console.SetIn(new TypedReader());
            Console.SetOut(_output);
        }

        public static string Output => _output.ToString();

        public static void Type(string line) => _typed.Add(line);

        public static void Show(Form form)
        {
            // As Application.Run does, so the form's awaits come back to this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Show();
        }

        /// <summary>
        /// Runs the message loop until the page is sent text, after the output's length at from.
        /// </summary>
        public static string WaitFor(string text, int from = 0, int timeoutMs = 15000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Output.Substring(from).Contains(text))
            {
                Assert.True(DateTime.UtcNow < deadline, $"The page was not sent «{text}»:\n{Output.Substring(from)}");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Output.Substring(from);
        }

        private sealed class TypedReader : TextReader
        {
            public override string ReadLine() => _typed.Take();
        }
    }
}
