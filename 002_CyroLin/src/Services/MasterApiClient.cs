using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CyroLin.Models;

namespace CyroLin.Services;

/// <summary>
/// HTTP-ответ master'а с ошибкой. Несёт код ответа и сырое тело.
/// Наследуется от HttpRequestException.
/// </summary>
public sealed class MasterApiException : System.Net.Http.HttpRequestException
{
    /// <summary>
    /// Status code returned by master, kept apart from the inherited HttpRequestException status.
    /// </summary>
    public int MasterStatusCode { get; }
    public string Body { get; }
    public bool ViaBridge { get; }
}

/// <summary>
/// Сетевая недоступность master'а.
/// </summary>
public sealed class MasterUnreachableException : System.Net.Http.HttpRequestException
{
    /// <summary>
    /// Reason and inner exception separate unreachability from an HTTP error reply, which
    /// MasterApiException carries.
    /// </summary>
    public MasterUnreachableException(MasterUnreachableReason reason, string message, Exception inner)
        : base(message, inner) { Reason = reason; }
    public MasterUnreachableReason Reason { get; }
}
