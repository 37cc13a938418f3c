namespace Galvotec.Pos.Delivery.Relay;

/// <summary>Bulut cihaz kimliğini reddetti (token isteği 401/403); yeniden denemek düzeltmez.</summary>
public sealed class RelayAuthenticationException(string message) : Exception(message);
