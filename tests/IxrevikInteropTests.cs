/*
 * Drives libsx through IxrevikInterop. The constructor creates a fresh temporary repo and calls
 * sx_init on it, and Dispose shuts the library down and deletes the repo. ReadTurns collects
 * events until a given number of done events arrive, so polling through Recv and a callback-fed
 * queue share one reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace galrador.Tests
{
    /// <summary>
    /// Calls libsx (the stand-in from stubs/) as MainWindow does. The library is one per process,
    /// so these tests stay in one class and run one after another.
    /// </summary>
    public class IxrevikInteropTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder keeps each test's repo apart, because xUnit builds a new class
        /// instance for every test.
        /// </summary>
        private readonly string _repo = Path.Combine(Path.GetTempPath(), "galrador-tests-" + Guid.NewGuid().ToString("N"));

        public IxrevikInteropTests()
        {
            Directory.CreateDirectory(_repo);
            Assert.Equal(0, IxrevikInterop.sx_init(_repo, "opus", "claude_code"));
        }

        public void Dispose()
        {
            IxrevikInterop.sx_shutdown();
            Directory.Delete(_repo, true);
        }

        /// <summary>
        /// Reads events, parsed as MainWindow parses them, until the given number of "done" events.
        /// </summary>
        private static List<AgentEvent> ReadTurns(Func<string> next, int turns)
        {
            var events = new List<AgentEvent>();
            // The deadline bounds the wait. If time runs out first, turns stays above zero and the
            // assertion below fails instead of the test hanging.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (turns > 0 && DateTime.UtcNow < deadline)
            {
                string json = next();
                if (json == null)
                {
                    System.Threading.Thread.Sleep(20);
                    continue;
                }
                AgentEvent evt = AgentEvent.FromJson(json);
                events.Add(evt);
                // Only done events count. With turns = 2, the loop reads through both turns, which
                // comes to four events in the queue test.
                if (evt.type == "done") turns--;
            }
            Assert.Equal(0, turns);
            return events;
        }

        [Fact]
        public void Chat_PollMode_AnswerArrivesThroughRecv()
        {
            const string text = "Grüße \"quoted\" ✓";
            Assert.Equal(0, IxrevikInterop.sx_send(text));
            Assert.Equal(1, IxrevikInterop.sx_is_busy());
            // A second send while the first turn still runs is refused with a nonzero code.
            Assert.NotEqual(0, IxrevikInterop.sx_send("second while busy"));

            List<AgentEvent> events = ReadTurns(IxrevikInterop.Recv, 1);

            Assert.Equal(new[] { "assistant", "done" }, events.ConvertAll(e => e.type));
            // The assistant event echoes the sent text exactly, which checks UTF-8 in both
            // directions.
            Assert.Equal(text, events[0].content);
            Assert.Equal(0, IxrevikInterop.sx_is_busy());
        }

        [Fact]
        public void Chat_CallbackMode_EventsReachTheDelegate()
        {
            var received = new ConcurrentQueue<string>();
            IxrevikInterop.SxEventCallback callback = ptr => received.Enqueue(IxrevikInterop.PtrToStringUtf8(ptr));
            IxrevikInterop.sx_set_callback(callback);

            Assert.Equal(0, IxrevikInterop.sx_send("hello"));
            List<AgentEvent> events = ReadTurns(() => received.TryDequeue(out string json) ? json : null, 1);
            // Unregistering stops native calls into the delegate, and GC.KeepAlive below holds it
            // until that point.
            IxrevikInterop.sx_set_callback(null);

            Assert.Equal("hello", events[0].content);
            // While the callback was set, events went to it, so none are left for Recv.
            Assert.Null(IxrevikInterop.Recv());
            GC.KeepAlive(callback);
        }

        [Fact]
        public void SlashCommands_SuggestAndExec()
        {
            // Suggestions come back as a JSON array of objects, and the prefix "he" matches
            // exactly one, named help.
            var suggestions = new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(IxrevikInterop.SlashCmdSuggest("he"));
            Assert.Equal("help", Assert.Single(suggestions)["name"]);

            Assert.Equal(0, IxrevikInterop.sx_slashcmd_exec("model"));
            List<AgentEvent> events = ReadTurns(IxrevikInterop.Recv, 1);
            Assert.Equal("info", events[0].type);
            Assert.Contains("opus", events[0].content);

            Assert.NotEqual(0, IxrevikInterop.sx_slashcmd_exec("nosuchcommand"));
        }

        [Fact]
        public void Queue_EnqueuedTextRunsAsTheNextTurn()
        {
            Assert.Equal(0, IxrevikInterop.sx_send("first"));
            Assert.Equal(0, IxrevikInterop.sx_enqueue("second"));

            List<AgentEvent> events = ReadTurns(IxrevikInterop.Recv, 2);

            // Each turn yields its text and then a done event with empty content. The enqueued
            // text runs only after the first turn ends.
            Assert.Equal(new[] { "first", "", "second", "" }, events.ConvertAll(e => e.content));
        }

        [Fact]
        public void Interrupt_EndsTheTurn_OrRedirectsIt()
        {
            // Interrupting while no turn runs is refused.
            Assert.NotEqual(0, IxrevikInterop.sx_interrupt());
            Assert.NotEqual(0, IxrevikInterop.sx_interrupt_message("idle"));

            Assert.Equal(0, IxrevikInterop.sx_send("long task"));
            Assert.Equal(0, IxrevikInterop.sx_interrupt());
            // A plain interrupt ends the turn with an error event, then done.
            Assert.Equal(new[] { "error", "done" }, ReadTurns(IxrevikInterop.Recv, 1).ConvertAll(e => e.type));

            Assert.Equal(0, IxrevikInterop.sx_send("long task"));
            Assert.Equal(0, IxrevikInterop.sx_interrupt_message("do this instead"));
            // Given a message, the interrupted turn's first event carries the new text.
            Assert.Equal("do this instead", ReadTurns(IxrevikInterop.Recv, 1)[0].content);
        }

        [Fact]
        public void WorkingDirectory_ChdirThenGetCwd()
        {
            // A space and a non-ASCII letter in the name test path encoding both ways.
            string sub = Directory.CreateDirectory(Path.Combine(_repo, "sub dir ü")).FullName;

            Assert.Equal(0, IxrevikInterop.sx_chdir(sub));
            Assert.Equal(sub, IxrevikInterop.GetCwd());
            // A failed chdir leaves the working directory as it was.
            Assert.NotEqual(0, IxrevikInterop.sx_chdir(Path.Combine(_repo, "missing")));
            Assert.Equal(sub, IxrevikInterop.GetCwd());
        }
    }
}
