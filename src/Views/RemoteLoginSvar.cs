namespace Seltabex.Display.Views;

/// <summary>Svar fra remote-login-dialogen: e-mail, adgangskode og om der logges ind med kode.</summary>
public sealed record RemoteLoginSvar(string Email, string Adgangskode, bool MedKode = false);
