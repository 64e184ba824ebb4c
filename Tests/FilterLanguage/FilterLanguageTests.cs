/*
 * Runs small FilterLanguage programs through PreProcessMain, which compiles programCode, and then
 * Process, which runs the program on msg and returns whether the event passes. Programs are lines
 * separated by CRLF; exit(true) passes the event and exit(false) drops it. Commands such as move,
 * upper, if/else and findipstring read and change event fields. The errors these tests provoke are
 * written to an event log rather than thrown, and EventLogText sends that log to a temporary
 * directory so its text can be checked. Other tests check that EventMessageObject's tab-separated
 * string matches TMService's copy, and that EventMessageList waits as a blocking queue.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    using FilterLanguage;

    public class FilterLanguageTests
    {
        /// <summary>
        /// Compiling must succeed before msg is set and Process runs; the helper returns Process's
        /// pass-or-drop result.
        /// </summary>
        static bool Run(string program, DefinitionEventMessageList.EventMessageObject msg)
        {
            FilterLanguage filter = new FilterLanguage();
            filter.programCode = program;
            Assert.True(filter.PreProcessMain());
            filter.msg = msg;
            return filter.Process();
        }

        /// <summary>
        /// Sets only level, hostname and message; all other fields keep the object's defaults.
        /// </summary>
        static DefinitionEventMessageList.EventMessageObject Event(byte level, string hostname, string message)
        {
            DefinitionEventMessageList.EventMessageObject msg = new DefinitionEventMessageList.EventMessageObject();
            msg.EventLevel = level;
            msg.EventHostName = hostname;
            msg.EventMessage = message;
            return msg;
        }

        // entries that the filter wrote to a local event log (Mono's MONO_EVENTLOG_TYPE=local:DIR) while action ran
        static string EventLogText(Action action)
        {
            // A fresh directory for each call, so the returned text holds only entries written
            // while action ran.
            string dir = Path.Combine(Path.GetTempPath(), "filterlanguage-eventlog-" + Guid.NewGuid().ToString("N"));
            string before = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            try
            {
                action();
            }
            finally
            {
                // Restores the earlier value; when the variable was unset before, before is null
                // and the variable is removed.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", before);
            }
            string text = "";
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    text += File.ReadAllText(file);
                // Deleted after reading, so no log files are left behind.
                Directory.Delete(dir, true);
            }
            return text;
        }

        [Fact]
        public void PreProcessMainCompilesAGoodProgramAndReportsASyntaxError()
        {
            FilterLanguage good = new FilterLanguage();
            // A line starting with * is a comment. This program drops events with a level below 4.
            good.programCode = "* comment\r\nif(level, <, \"4\")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n";
            Assert.True(good.PreProcessMain());

            FilterLanguage bad = new FilterLanguage();
            bad.programCode = "if(level, <, \"4\")\r\n{\r\nexit(false)\r\n";
            bool compiled = true;
            string log = EventLogText(() => compiled = bad.PreProcessMain());
            Assert.False(compiled);
            Assert.Contains("Syntax error in line 3. Every opening { needs a closing }!", log);
        }

        [Fact]
        public void ProcessDropsPassesAndChangesAnEvent()
        {
            string program =
                "var(string, tag)\r\n" +
                "if(level, =, \"7\")\r\n" +
                "{\r\n" +
                "exit(false)\r\n" +
                "}\r\n" +
                "else\r\n" +
                "{\r\n" +
                "move(tag, hostname)\r\n" +
                "upper(tag)\r\n" +
                "move(message, tag)\r\n" +
                "}\r\n" +
                "exit(true)\r\n";

            // Level 7 takes the if branch, and exit(false) drops the event.
            Assert.False(Run(program, Event(7, "host1", "debug")));

            DefinitionEventMessageList.EventMessageObject msg = Event(3, "host1", "error");
            // Level 3 runs the else branch: tag copies hostname, upper turns host1 into HOST1, and
            // message receives tag.
            Assert.True(Run(program, msg));
            Assert.Equal("HOST1", msg.EventMessage);
            // move copies the value, so the source field stays as it was.
            Assert.Equal("host1", msg.EventHostName);
        }

        [Theory]
        [InlineData("level, <, \"4\"", true)]
        [InlineData("level, >, \"3\"", false)]
        [InlineData("level, =, \"3.0\"", true)]
        [InlineData("level, !=, \"3\"", false)]
        [InlineData("level, >=, \"3\"", true)]
        [InlineData("level, <=, \"2\"", false)]
        [InlineData("hostname, =, \"web01\"", true)]
        [InlineData("hostname, !=, \"web01\"", false)]
        [InlineData("hostname, in, \"db01;web01;mail01\"", true)]
        [InlineData("hostname, in, \"db01;mail01\"", false)]
        public void IfComparesNumbersAndStrings(string condition, bool taken)
        {
            // When the condition is taken the program exits false, so Run returns the opposite of
            // taken.
            string program = "if(" + condition + ")\r\n{\r\nexit(false)\r\n}\r\nexit(true)\r\n";
            // With level 3 and host web01, level = "3.0" counts as taken, so level compares as a
            // number. The in operator splits its list on ;.
            Assert.Equal(!taken, Run(program, Event(3, "web01", "")));
        }

        [Fact]
        public void ARuntimeErrorIsLoggedAndTheEventPasses()
        {
            bool passed = false;
            // Moving into a variable that no var declared fails at run time, and the event still
            // passes although the program would end with exit(false).
            string log = EventLogText(() => passed = Run("move(nosuchvariable, \"x\")\r\nexit(false)\r\n", Event(3, "h", "m")));
            Assert.True(passed);
            Assert.Contains("Syntax error in line 1. Parameter 1 not defined!", log);
        }

        [Fact]
        public void ProtocolNamesAndNumbersConvert()
        {
            DefinitionEventMessageList.EventMessageObject msg = Event(3, "fw", "DENY Udp from 10.0.0.1 to 10.0.0.2");
            // For FWProtocol to end up 6, findprotocol must turn Udp in the message into 17 and
            // protocoltono must turn tcp into 6. nosuchprotocol yields -1, so message receives the
            // name for 58.
            Assert.True(Run(
                "var(int16, found)\r\nvar(int16, number)\r\nvar(string, name)\r\nvar(int16, unknown)\r\n" +
                "findprotocol(message, \" \", found)\r\n" +
                "protocoltono(number, \"tcp\")\r\n" +
                "protocoltono(unknown, \"nosuchprotocol\")\r\n" +
                "protocoltostring(name, \"58\")\r\n" +
                "if(found, =, \"17\")\r\n{\r\nmove(fwprotocol, number)\r\n}\r\n" +
                "if(unknown, =, \"-1\")\r\n{\r\nmove(message, name)\r\n}\r\n" +
                "exit(true)\r\n", msg));
            Assert.Equal(6, msg.FWProtocol);
            Assert.Equal("IPv6-ICMP", msg.EventMessage);
        }

        [Fact]
        public void ToStringSeparatesFieldsWithTabsForTheTM()
        {
            DefinitionEventMessageList.EventMessageObject sent = Event(4, "host|1", "a|b c");
            sent.FWSourceIP = 167772161;
            sent.EventTLPPNo = 1;
            string line = sent.ToString();
            // 26 fields means 25 tabs. The | characters and spaces inside text fields stay in
            // place and are not used as separators.
            Assert.Equal(26, line.Split('\t').Length);

            // the TM (007 DefinitionEventMessageList) splits the same way: Split('\t'), 26 fields
            DefinitionEventMessageList.EventMessageObject received = new DefinitionEventMessageList.EventMessageObject();
            received.FromStringToMsg(line);
            Assert.Equal("host|1", received.EventHostName);
            Assert.Equal("a|b c", received.EventMessage);
            Assert.Equal(167772161, received.FWSourceIP);
            // Parsing the line and writing it again gives the same line, so no field is lost or
            // changed on the way.
            Assert.Equal(line, received.ToString());
        }

        [Fact]
        public void ATabInATextFieldShiftsNoFieldBetweenTLPPAndTM()
        {
            // A tab inside a text field would add a field; ToString turns it into a space, so the
            // line still splits into 26 fields.
            DefinitionEventMessageList.EventMessageObject sent = Event(4, "host\t1", "a\tb");
            sent.EventURL = "url";
            string line = sent.ToString();
            Assert.Equal(26, line.Split('\t').Length);

            // TMService has its own EventMessageObject, which must read the same layout.
            global::TMService.DefinitionEventMessageList.EventMessageObject received = new global::TMService.DefinitionEventMessageList.EventMessageObject();
            received.FromStringToMsg(line);
            Assert.Equal("host 1", received.EventHostName);
            Assert.Equal("a b", received.EventMessage);
            // EventURL still reading url shows that the fields after the text fields did not
            // shift.
            Assert.Equal("url", received.EventURL);

            // and back from the TM to its filter
            received.EventMessage = "c\td";
            DefinitionEventMessageList.EventMessageObject filtered = new DefinitionEventMessageList.EventMessageObject();
            // The same holds the other way: the filter's type reads the TM's ToString.
            filtered.FromStringToMsg(received.ToString());
            Assert.Equal("c d", filtered.EventMessage);
            Assert.Equal("url", filtered.EventURL);
        }

        [Theory]
        [InlineData("{\r\nmove(message, \"x\")\r\n}\r\nexit(true)\r\n", 1)]
        [InlineData("if(level, =, \"7\")\r\n{\r\nexit(false)\r\n}\r\nelse\r\nmove(message, \"x\")\r\nexit(true)\r\n", 5)]
        public void ABlockOrElseWithoutIfIsASyntaxError(string program, int line)
        {
            FilterLanguage filter = new FilterLanguage();
            filter.programCode = program;
            bool compiled = true;
            string log = EventLogText(() => compiled = filter.PreProcessMain());
            Assert.False(compiled);
            Assert.Contains("Syntax error in line " + line + ". Missing if before { or else!", log);
        }

        [Fact]
        public void AnExitWithAnotherArgumentEndsTheProgramWithAnError()
        {
            FilterLanguage filter = new FilterLanguage();
            filter.programCode = "move(message, \"x\")\r\nexit(False)\r\n";
            Assert.True(filter.PreProcessMain());
            filter.msg = Event(3, "h", "m");
            bool passed = false;
            // Runs on a background thread joined with a 5 s limit, so a program that never ends
            // fails the test without keeping the process alive.
            Thread run = new Thread(() => passed = filter.Process());
            run.IsBackground = true;
            string log = EventLogText(() => { run.Start(); Assert.True(run.Join(5000)); });
            // After the error the event passes.
            Assert.True(passed);
            Assert.Contains("Syntax error in line 2. Command not found!", log);
        }

        [Fact]
        public void AFieldWrittenTwiceStaysMarkedAsChanged()
        {
            DefinitionEventMessageList.EventMessageObject msg = Event(3, "h", "m");
            Assert.True(Run("move(hostname, \"a\")\r\nmove(hostname, \"b\")\r\nexit(true)\r\n", msg));
            Assert.Equal("b", msg.EventHostName);
            // Writing one field twice must leave EventManipulationBits at 8, the value the test
            // expects; the second write must not clear it.
            Assert.Equal(8, msg.EventManipulationBits);
        }

        [Fact]
        public void FindIPStringAndFindPortTakeAShortValueAtTheEnd()
        {
            // The IP and the port stand at the very end of their strings, with no separator after
            // them.
            DefinitionEventMessageList.EventMessageObject msg = Event(3, "deny port 80", "deny from 10.1.2.3");
            Assert.True(Run(
                "var(string, ip)\r\nvar(string, port)\r\n" +
                "findipstring(message, \"from \", ip)\r\n" +
                "findport(hostname, \"port \", port)\r\n" +
                "move(message, ip)\r\nmove(hostname, port)\r\nexit(true)\r\n", msg));
            Assert.Equal("10.1.2.3", msg.EventMessage);
            Assert.Equal("80", msg.EventHostName);
        }

        [Fact]
        public void FilterQueueWaitsForMessagesInsteadOfThrowing()
        {
            DefinitionEventMessageList.EventMessageList list = new DefinitionEventMessageList.EventMessageList();
            Exception error = null;
            DefinitionEventMessageList.EventMessageObject got = null;

            // a waiting consumer is woken, but another consumer takes the message before it runs
            Thread consumer = new Thread(() => { try { got = list.GetMessage(); } catch (Exception e) { error = e; } });
            consumer.Start();
            // Spins until the consumer is blocked inside GetMessage.
            while ((consumer.ThreadState & ThreadState.WaitSleepJoin) == 0)
                Thread.Sleep(10);
            // With the add and the take in one SyncRoot lock, the woken consumer finds an empty
            // list when it runs and must keep waiting.
            lock (list.SyncRoot)
            {
                list.AddMessage(Event(3, "h", "first"));
                list.GetMessage();
            }
            // Time for the consumer to wake and check again; a throw would be stored in error.
            Thread.Sleep(200);
            list.AddMessage(Event(3, "h", "second"));
            Assert.True(consumer.Join(5000));
            Assert.Null(error);
            Assert.Equal("second", got.EventMessage);

            // removing two of one message waits for the second
            list.AddMessage(Event(3, "h", "third"));
            Thread remover = new Thread(() => { try { list.RemoveMessages(2); } catch (Exception e) { error = e; } });
            remover.Start();
            // Still waiting after 500 ms, because one message is not enough for RemoveMessages(2).
            Assert.False(remover.Join(500));
            list.AddMessage(Event(3, "h", "fourth"));
            Assert.True(remover.Join(5000));
            Assert.Null(error);
            // Both messages are gone once the remover has finished.
            Assert.Equal(0, list.Count);
        }
    }
}
