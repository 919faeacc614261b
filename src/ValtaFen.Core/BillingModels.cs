/*
 * Immutable records that carry one user's billing state, including its list of prices, and a
 * billing link with its kind and choice.
 */
namespace ValtaFen.Core;

public sealed record BillingStatus(
    string UserID,
    bool Enabled,
    bool? TestMode,
    string Plan,
    string Status,
    bool HasCustomer,
    bool HasSubscription,
    bool CanChangePlan,
    string CurrentChoice,
    bool CancelAtPeriodEnd,
    long? PeriodEnd,
    string BillingEmail,
    string AccessIssue,
    BillingPrice[] Prices);

public sealed record BillingLink(string Url, string Kind, string Choice);
