using Amazon.S3;
using Amazon.S3.Model;
using System.Security.Cryptography;

namespace RedshiftSQLab.Services;

/// <summary>
/// Size and Modified are null when the listing does not supply them.
/// </summary>
internal sealed record S3ListingItem(
    string Key,
    long? Size,
    DateTime? Modified);

internal sealed record S3ListingPage(
    S3ListingItem[] Items,
    string? NextToken);
