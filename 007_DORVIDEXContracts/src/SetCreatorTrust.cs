/*
 * Record carrying a single Trusted flag, so value equality compares only that flag.
 */
namespace DORVIDEX.Contracts;
public sealed record SetCreatorTrust(bool Trusted);
