using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaLor;

public sealed class OrbitApiException : Exception
{
    /// <summary>
    /// The status code is kept alongside the message so callers can branch on it without parsing
    /// text.
    /// </summary>
    public OrbitApiException(System.Net.HttpStatusCode statusCode, string message) : base(message) { StatusCode = statusCode; }
    public System.Net.HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Both 401 and 403 count as a refused sign-in, so a forbidden response is handled the same as
    /// an unauthorized one.
    /// </summary>
    public bool IsUnauthorized => StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
}

public sealed record ClientNode(string Id,string Name,string Region,string CountryCode,string PublicIp,string Quality,string RealityPublicKey,string RealityShortId,string RealitySni,string VlessUuid);
public sealed record ClientSession(string Username,string AccessToken,long ExpiresAt,long PaidUntil,long? MonthlyQuotaBytes,long UsedBytes,long UploadBytes,long DownloadBytes,string PlanCode,bool ServerSelectionEnabled,string SelectionMode,string PreferredRegion,IReadOnlyList<ClientNode> Nodes,ClientNode? Selected,bool ReplacedDevice);
