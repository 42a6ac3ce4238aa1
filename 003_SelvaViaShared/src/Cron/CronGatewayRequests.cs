/*
 * Wraps the Gateway's cron methods as typed async calls. Each one builds JSON parameters, sends
 * them through the client as a wizard request with a timeout, and passes the response to
 * CronJsonReader. Update and remove accept an expected config revision: update sends it with the
 * request, while remove checks it itself against a freshly fetched job. The Is helpers sort
 * exceptions from these calls by their error codes.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SelvaVia.Shared.Cron;

public static class CronGatewayRequests
{
    /// <summary>
    /// 15_000 ms is 15 seconds, used by every method unless a caller passes its own timeout.
    /// </summary>
    public const int DefaultTimeoutMs = 15_000;
    private const string RevisionChangedMessage = "The automation changed since it was loaded.";

    public static async Task<CronListPage> ListAsync(
        IOperatorGatewayClient client,
        CronListQuery query,
        int timeoutMs = DefaultTimeoutMs)
    {
        // ConfigureAwait(false) lets the continuation run without returning to a captured
        // synchronization context. The query's own offset is handed to the parser along with the
        // response.
        var response = await client.SendWizardRequestAsync("cron.list", query.ToParameters(), timeoutMs).ConfigureAwait(false);
        return CronJsonReader.ParseListPage(response, query.Offset);
    }

    public static async Task<CronSchedulerStatus> StatusAsync(
        IOperatorGatewayClient client,
        int timeoutMs = DefaultTimeoutMs)
    {
        var response = await client.SendWizardRequestAsync("cron.status", new JsonObject(), timeoutMs).ConfigureAwait(false);
        return CronJsonReader.ParseStatus(response);
    }

    public static async Task<CronJob> GetAsync(
        IOperatorGatewayClient client,
        string id,
        int timeoutMs = DefaultTimeoutMs)
    {
        var response = await client.SendWizardRequestAsync("cron.get", new JsonObject { ["id"] = id }, timeoutMs).ConfigureAwait(false);
        // A null parse result becomes an exception, so GetAsync, AddAsync and UpdateAsync never
        // return a null job.
        return CronJsonReader.ParseJob(response) ?? throw new InvalidOperationException("The Gateway returned an unreadable automation.");
    }

    public static async Task<CronJob> AddAsync(
        IOperatorGatewayClient client,
        JsonObject definition,
        int timeoutMs = DefaultTimeoutMs)
    {
        var response = await client.SendWizardRequestAsync("cron.add", definition, timeoutMs).ConfigureAwait(false);
        return CronJsonReader.ParseJob(response) ?? throw new InvalidOperationException("The Gateway returned an unreadable automation.");
    }

    public static async Task<CronJob> UpdateAsync(
        IOperatorGatewayClient client,
        string id,
        string expectedConfigRevision,
        JsonObject patch,
        int timeoutMs = DefaultTimeoutMs)
    {
        var parameters = new JsonObject { ["id"] = id };
        // A null or empty revision leaves the field out, so the request carries no revision to
        // check against.
        if (!string.IsNullOrEmpty(expectedConfigRevision))
        {
            parameters["expectedConfigRevision"] = expectedConfigRevision;
        }
        parameters["patch"] = patch;
        var response = await client.SendWizardRequestAsync("cron.update", parameters, timeoutMs).ConfigureAwait(false);
        return CronJsonReader.ParseJob(response) ?? throw new InvalidOperationException("The Gateway returned an unreadable automation.");
    }

    public static async Task RemoveAsync(
        IOperatorGatewayClient client,
        string id,
        string expectedConfigRevision,
        int timeoutMs = DefaultTimeoutMs)
    {
        // With no expected revision the job is removed without fetching it first. Otherwise
        // GetAsync loads it, and the ordinal comparison must match exactly, so "abc" against "ABC"
        // counts as changed.
        if (!string.IsNullOrEmpty(expectedConfigRevision))
        {
            var current = await GetAsync(client, id, timeoutMs).ConfigureAwait(false);
            if (!string.Equals(current.ConfigRevision, expectedConfigRevision, StringComparison.Ordinal))
            {
                // The error carries the detail code CRON_JOB_CHANGED, which IsRevisionConflict
                // recognises, so callers can handle a mismatch found here through that helper.
                throw GatewayRequestErrors.Create(RevisionChangedMessage, "INVALID_REQUEST", "CRON_JOB_CHANGED");
            }
        }

        await client.SendWizardRequestAsync("cron.remove", new JsonObject { ["id"] = id }, timeoutMs).ConfigureAwait(false);
    }

    public static async Task<CronRunsPage> RunsAsync(
        IOperatorGatewayClient client,
        CronRunsQuery query,
        int timeoutMs = DefaultTimeoutMs)
    {
        var response = await client.SendWizardRequestAsync("cron.runs", query.ToParameters(), timeoutMs).ConfigureAwait(false);
        return CronJsonReader.ParseRunsPage(response, query.Offset);
    }

    /// <summary>
    /// Checks the detail code, whereas IsForbidden below checks the top-level code.
    /// </summary>
    public static bool IsRevisionConflict(Exception ex) =>
        GatewayRequestErrors.DetailCode(ex) == "CRON_JOB_CHANGED";

    public static bool IsJobNotFound(Exception ex) =>
        GatewayRequestErrors.DetailCode(ex) == "CRON_JOB_NOT_FOUND";

    public static bool IsForbidden(Exception ex) =>
        GatewayRequestErrors.Code(ex) == "FORBIDDEN";
}
