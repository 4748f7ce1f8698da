/*
 * Holds the records for a local candidate lookup: the query, and an answer carrying status,
 * source, freshness, role and the candidates. It also holds the exception for host persistence
 * failures. Abstain gives the standard answer for when there is no coverage.
 */
namespace SelroTro.Domain.Phone.Host;

using SelroTro.Domain.Phone.Protocol;
using System;
using System.Collections.Generic;

/// Read-only local inputs for a candidate lookup.
public sealed record CandidateQuery(long ChampionID, string ChampionName, int QueueID, string AssignedPosition);

/// Candidate answer metadata carried over the host↔phone boundary.
public sealed record CandidateAnswer(
    CandidateStatus Status,
    string StatusDetail,
    string Source,
    string Provenance,
    string? Scope,
    string? Patch,
    CandidateFreshness Freshness,
    string? FreshnessDetail,
    bool Complete,
    long FetchAgeMs,
    long? SourceQueueID,
    string? SourceQueueLabel,
    string? Role,
    CandidateRoleBasis? RoleBasis,
    IReadOnlyList<LoadoutCandidate> Candidates)
{
    /// <summary>
    /// Only the detail varies; the answer reports no coverage, unverified freshness, zero fetch age
    /// and an empty candidate list, yet is marked complete.
    /// </summary>
    public static CandidateAnswer Abstain(string detail) =>
        new(CandidateStatus.NoCoverage, detail, "This PC", "none",
            Scope: null, Patch: null, CandidateFreshness.Unverified,
            FreshnessDetail: null, Complete: true, 0,
            SourceQueueID: null, SourceQueueLabel: null, Role: null, RoleBasis: null, []);
}

/// Raised when host-side persistence fails.
public sealed class HostPersistenceException : Exception
{
    public HostPersistenceException(string detail) : base(detail) => Detail = detail;
    /// <summary>
    /// Same as the first constructor, but it keeps the underlying failure as the inner exception.
    /// </summary>
    public HostPersistenceException(string detail, Exception inner) : base(detail, inner) => Detail = detail;
    public string Detail { get; }
}
