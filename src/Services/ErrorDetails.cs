/*
 * Builds diagnostic text from an exception's ToString output, followed by ODBC and AWS fields
 * collected from every exception in its inner chain.
 */
using System.Data.Odbc;
using System.Text;
using Amazon.Runtime;

namespace RedshiftSQLab.Services;

/// <summary>Formats an exception together with provider-specific diagnostic details.</summary>
internal static class ErrorDetails
{
    internal static string Format(Exception error)
    {
        var text = new StringBuilder(error.ToString());
        AppendProviderDetails(error, text);
        return text.ToString();
    }

    private static void AppendProviderDetails(
        Exception error,
        StringBuilder text)
    {
        // Each ODBC error record adds its SQLSTATE, native code, source and message after a blank
        // line.
        if (error is OdbcException odbc)
        {
            foreach (OdbcError entry in odbc.Errors)
            {
                text.AppendLine()
                    .AppendLine()
                    .AppendLine($"SQLSTATE: {entry.SQLState}")
                    .AppendLine($"NativeError: {entry.NativeError}")
                    .AppendLine($"Source: {entry.Source}")
                    .Append(entry.Message);
            }
        }

        // AWS service errors add the service error code, error type, request id and the HTTP
        // status both as a number and as a name, for example 400 (BadRequest).
        if (error is AmazonServiceException aws)
        {
            text.AppendLine()
                .AppendLine()
                .AppendLine($"ErrorCode: {aws.ErrorCode}")
                .AppendLine($"ErrorType: {aws.ErrorType}")
                .AppendLine($"RequestId: {aws.RequestId}")
                .Append($"StatusCode: {(int)aws.StatusCode} ({aws.StatusCode})");
        }

        // Aggregates recurse into each inner exception and other exceptions into their single
        // inner one. Provider details wrapped at any depth are therefore appended in depth-first
        // order.
        if (error is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                AppendProviderDetails(inner, text);
            }
        }
        else if (error.InnerException != null)
        {
            AppendProviderDetails(error.InnerException, text);
        }
    }
}
