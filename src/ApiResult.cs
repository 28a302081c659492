/*
 * Immutable record carrying success, an error text and optional account fields.
 */
namespace Fenviria.Launcher;

public sealed record ApiResult(bool Ok, string? Error, int? Id, string? Username, bool Offline = false,
                               bool EmailPendente = false, string? EmailMascarado = null, bool Confirmado = false);
