/*
 * Runs billing requests through the account scope and checks each reply. Status rejects a reply
 * for another user or one without prices. Open picks checkout, portal or plan change from that
 * status, and it accepts the returned session only if it echoes the request.
 */
using System.Linq;

namespace ValtaFen.Core;

// Wraps account-bound billing operations and returned-session verification.
public sealed class Billing(Accounts accounts) {
	private Accounts accounts = accounts;

	// Fetch current billing status for the active account scope.
	public async Task<BillingStatus> Status(AccountScope scope) {
		var status = await accounts.Send<BillingStatus>(scope, "/v1/billing/status");
		if (status.UserID != scope.UserID || status.Prices == null)
			throw new UserError("The billing account could not be verified.");
		return status;
	}

	// Create and validate a checkout, portal, or update session.
	public async Task<Uri> Open(AccountScope scope, string? choice) {
		var status = await Status(scope);
		// A missing TestMode counts as unavailable, because StripeSession needs it.
		if (!status.Enabled || status.TestMode is not bool testMode) throw new UserError("Billing is temporarily unavailable. Please try refreshing.");
		if (choice != null && !status.Prices.Any(price => price.ID == choice))
			throw new UserError("This plan is unavailable. Refresh billing.");
		if (choice != null && status.HasSubscription && !status.CanChangePlan && status.CurrentChoice != choice)
			throw new UserError("Review your subscription in Manage subscription first.");
		// Checkout applies only to a free plan with no subscription.
		bool checkout = choice != null && !status.HasSubscription && status.Plan == "free";
		// Managing applies when no plan is chosen or the chosen plan is already current; a
		// different plan with a subscription becomes a "change" request to the portal.
		bool manage = choice == null || (!checkout && choice == status.CurrentChoice);
		if (!checkout && !status.HasCustomer) throw new UserError("There is no subscription to manage.");
		string? requested = manage ? null : choice;
		var link = await accounts.Send<BillingLink>(scope, checkout ? "/v1/billing/checkout" : "/v1/billing/portal",
			requested != null ? new { choice = requested } : new { });
		string expected = checkout ? "checkout" : manage ? "portal" : "change";
		// Both the kind and the choice must match, so a portal link cannot stand in for a
		// requested plan change.
		if (link.Kind != expected || link.Choice != requested) throw new UserError("The requested billing action could not be verified.");
		return Links.StripeSession(link.Url, checkout, testMode);
	}
}
