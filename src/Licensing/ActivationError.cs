namespace Zahvat.Licensing;

/// <summary>Почему активация не прошла; None — прошла.</summary>
internal enum ActivationError { None = 0, Network, Rejected, Retry, Outdated }
