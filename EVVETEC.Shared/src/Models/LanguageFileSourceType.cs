/*
 * Language file source kinds are serialized as camelCase strings from their
 * JsonStringEnumMemberName attributes. For example, AuthorizedBackend is written as
 * "authorizedBackend", so editing an attribute string changes what is read and written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// How language/translation files for a patch are sourced.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LanguageFileSourceType>))]
public enum LanguageFileSourceType
{
    [JsonStringEnumMemberName("localFile")]
    LocalFile,

    [JsonStringEnumMemberName("localFolder")]
    LocalFolder,

    [JsonStringEnumMemberName("remoteUrl")]
    RemoteUrl,

    [JsonStringEnumMemberName("authorizedBackend")]
    AuthorizedBackend
}
