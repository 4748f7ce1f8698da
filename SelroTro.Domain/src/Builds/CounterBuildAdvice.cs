/*
 * Bundles a threat profile with its Shortlist outcome and a Stale flag.
 */
namespace SelroTro.Domain.Builds;

public sealed record CounterBuildAdvice(ThreatProfile Threat, Shortlist Shortlist, bool Stale);
