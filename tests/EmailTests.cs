/*
 * Runs the built program end to end against SmtpListener and checks the mail it sends: envelope
 * addresses, headers, macro expansion in subject and body, attachments, which Email elements send
 * for a given build result, and what happens when no server listens. Each test makes its own
 * ProgramRun and writes its run types through Start.
 */
using System;
using System.IO;
using Xunit;

namespace MasterCompileTool.Tests
{
    /// <summary>
    /// Each test sends to, or binds, 127.0.0.1:25, so they share one collection and never run at
    /// the same time.
    /// </summary>
    public class EmailTests
    {
        [Fact]
        public void Report_is_delivered_with_the_outputs_and_log_attached()
        {
            var run = new ProgramRun();
            using (var server = new SmtpListener())
            {
                Assert.Equal(0, run.Start("nightly", @"<RunType name=""nightly"">
  <Sequential name=""code"">
    <Compile command=""/bin/echo"" arguments=""built"" output=""code_build"" />
    <Post command=""/missing/tool"" output=""code_missing"" />
  </Sequential>
  <Email subject=""Build $(branch) $(Branch)"" senderName=""Build Bot"" senderEmail=""bot@example.com"" emailOnAny=""true"" attachAttachments=""true"">
    <Recipient>team@example.com</Recipient><CC>lead@example.com</CC><BCC>audit@example.com</BCC>
    <Body><![CDATA[<b>Done on $(studio)</b>]]></Body>
  </Email>
</RunType>"));

                // Assert.Single demands exactly one message: the run has one Email element, and
                // emailOnAny sends it even though the Post command fails.
                String mail = Assert.Single(server.Messages);
                Assert.Contains("MAIL FROM:<bot@example.com>", mail);
                Assert.Contains("RCPT TO:<team@example.com>", mail);
                Assert.Contains("RCPT TO:<lead@example.com>", mail);
                Assert.Contains("RCPT TO:<audit@example.com>", mail);
                Assert.Contains("From: \"Build Bot\" <bot@example.com>", mail);
                // $(branch) is expanded to dev while $(Branch), differing only in case, is left as
                // written.
                Assert.Contains("Subject: Build dev $(Branch)", mail);
                Assert.Contains("<b>Done on local</b>", mail);
                // Each command output is attached under its output name plus .txt, and the
                // application log is attached as well.
                Assert.Contains("name=code_build.txt", mail);
                Assert.Contains("name=MasterCompileTool.log", mail);
                // The Post command could not start, so it left no output file; the program reports
                // the missing attachment and still sends the mail without it.
                Assert.DoesNotContain("name=code_missing.txt", mail);
                Assert.Contains("Cannot find attachment " + Path.Combine(run.Bin, "code_missing.txt"), run.Output);
            }
        }

        [Fact]
        public void Report_is_sent_or_skipped_by_the_build_result()
        {
            const String fail = @"<Sequential name=""a""><Compile command=""/bin/false"" output=""fail"" /></Sequential>";
            const String pass = @"<Parallel name=""a""><Compile command=""/bin/true"" output=""pass"" /></Parallel>";
            const String email = @"<Email subject=""{0}"" senderEmail=""bot@example.com"" {1}><Recipient>team@example.com</Recipient></Email>";
            var run = new ProgramRun();
            using (var server = new SmtpListener())
            {
                // The failure stays latched though the later batches succeed.
                run.Start("failed", @"<RunType name=""failed"">" + fail + pass + pass.Replace("Parallel", "Sequential") +
                    String.Format(email, "on error", @"emailOnError=""true""") +
                    String.Format(email, "on any", @"emailOnAny=""true""") +
                    String.Format(email, "never", "") + "</RunType>");
                // Of the three Email elements, the one with emailOnError and the one with
                // emailOnAny send, in element order, and the one with neither flag sends nothing.
                Assert.Equal(2, server.Messages.Count);
                Assert.Contains("Subject: on error", server.Messages[0]);
                Assert.Contains("Subject: on any", server.Messages[1]);

                // Here both flags are set and nothing fails, yet the count stays at 2, so
                // emailOnError suppresses the mail even when emailOnAny is set.
                run.Start("passed", @"<RunType name=""passed"">" + pass +
                    String.Format(email, "on error", @"emailOnError=""true"" emailOnAny=""true""") + "</RunType>");
                Assert.Equal(2, server.Messages.Count);
            }
        }

        [Fact]
        public void Run_without_a_mail_server_logs_the_error_and_exits_with_0()
        {
            var run = new ProgramRun();
            Assert.Equal(0, run.Start("nightly", @"<RunType name=""nightly"">
  <Sequential name=""code""><Compile command=""/bin/true"" output=""code_build"" /></Sequential>
  <Email subject=""s"" senderEmail=""bot@example.com"" emailOnAny=""true""><Recipient>team@example.com</Recipient></Email>
</RunType>"));
            // With nothing listening on port 25 the send fails, the error reaches the output, and
            // the exit code is still 0.
            Assert.Contains("Error during email creation: ", run.Output);
        }
    }
}
