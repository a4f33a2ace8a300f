using System.Text.RegularExpressions;

namespace Rallefen.Core;

/// <summary>Account sign-in rules: the player's public name (3–16 letters,
/// digits or _ . -) and 4-digit PIN.</summary>
public static class Accounts
{
  static readonly Regex UserShape = new("^[\\p{L}\\p{N}_.-]{3,16}\\z");
  static readonly Regex PinShape = new("^[0-9]{4}\\z");

  /// <summary>Null when the pair is fine; otherwise the message for the card.</summary>
  public static string? Check(string? user, string? pin)
  {
    // The name is trimmed first, so surrounding spaces are allowed, and null counts as empty and
    // fails the 3-character minimum. \z anchors the very end, so a trailing newline does not pass
    // as it would with $.
    if (!UserShape.IsMatch((user ?? "").Trim()))
      return "El usuario necesita de 3 a 16 letras o números";
    // The PIN is not trimmed, so " 1234" fails. [0-9] accepts only ASCII digits.
    if (pin == null || !PinShape.IsMatch(pin))
      return "El PIN son 4 números";
    return null;
  }

  /// <summary>Which copy of the save counts when entering the account.</summary>
  public enum Pick { KeepLocal, UseServer, UploadLocal }

  /// <summary>Nothing on the server → the local copy uploads;
  /// the same version as the one known locally → the local copy stays;
  /// a different version → the server one.</summary>
  public static Pick Choose(int serverVersion, int knownVersion) =>
    serverVersion <= 0 ? Pick.UploadLocal
    : serverVersion != knownVersion ? Pick.UseServer : Pick.KeepLocal;
}
