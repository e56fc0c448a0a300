/*
 * Exercises MessageParser in both directions. Parse turns a JSON frame into a result holding an
 * outcome, the frame's type and a typed message, and Serialize writes a message back out. Job
 * frames accept job_id as either a string or a number. Unknown types and malformed frames yield no
 * message. A JobResult converted with ToMessage must survive a serialize-then-parse round trip
 * unchanged.
 */
using PelroNo.Core.Contract;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;

namespace PelroNo.Tests.Contract;

public sealed class MessageParserTests
{
    /// <summary>
    /// A quoted job_id and a bare numeric one both end up as the same string form.
    /// </summary>
    [Theory]
    [InlineData("\"job-7\"", "job-7")]
    [InlineData("1001", "1001")]
    public void Parse_reads_a_job_frame(string rawJobId, string jobId)
    {
        var result = MessageParser.Parse(
            $$"""{"type":"job","job_id":{{rawJobId}},"printer":"__auto__","format":"zpl","copies":2,"file_b64":"XlhBXlha"}""");

        Assert.Equal(ParseOutcome.Ok, result.Outcome);
        var job = Assert.IsType<JobMessage>(result.Message);
        Assert.Equal((jobId, "__auto__", DocumentFormat.Zpl, 2, "XlhBXlha"), (job.JobId, job.Printer, job.Format, job.Copies, job.FileB64));
    }

    [Theory]
    [InlineData("""{"type":"printers.teleport","x":1}""", ParseOutcome.UnknownType, "printers.teleport")]
    [InlineData("""{"type":"job","job_id":1,""", ParseOutcome.Invalid, null)]
    [InlineData("""{"type":"job","printer":"Zebra","format":"zpl"}""", ParseOutcome.Invalid, "job")]
    public void Parse_reports_unknown_types_and_bad_frames(string frame, ParseOutcome outcome, string? type)
    {
        var result = MessageParser.Parse(frame);

        // A truncated frame cannot yield a type, so Type is null, whereas a well-formed job frame
        // missing fields still reports "job".
        Assert.Equal((outcome, type), (result.Outcome, result.Type));
        Assert.Null(result.Message);
    }

    [Fact]
    public void A_job_result_is_written_back_as_a_job_result_frame()
    {
        var receivedAt = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var result = new JobResult("1001", "prn_1", "Etykieta", JobOutcome.Failed, LogCodes.Prn005,
            new Dictionary<string, string> { [LogParameters.Printer] = "Zebra" }, null, receivedAt, null);

        string json = MessageParser.Serialize(result.ToMessage()!);

        // StartsWith pins the exact key order, and the message text is built from the error code
        // with the printer parameter filled in.
        Assert.StartsWith("""{"type":"job.result","job_id":"1001","status":"failed","error_code":"PRN-005","message":"Printer Zebra is offline.""", json);
        Assert.Equal(result.ToMessage(), MessageParser.Parse(json).Message);
    }
}
