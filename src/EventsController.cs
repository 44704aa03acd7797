using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SPA_API;
using SPA_API.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[ApiController]
[Route("api/[controller]")]
public class EventsController : ControllerBase
{
    // This static list will hold all currently connected clients (browsers)
    private static readonly List<HttpResponse> Clients = new List<HttpResponse>();
    // One write at a time on each client's response: keep-alives and notifications interleave.
    private static readonly ConditionalWeakTable<HttpResponse, SemaphoreSlim> WriteLocks = new ConditionalWeakTable<HttpResponse, SemaphoreSlim>();


    [HttpGet("AppointmentNotification")]
    public async Task AppointmentNotification()
    {
        Response.Headers.Add("Content-Type", "text/event-stream");
        Response.Headers.Add("Cache-Control", "no-cache");
        Response.Headers.Add("Connection", "keep-alive");

        /* The SSE connection will be stored globally, until the connection is terminated
         * while the SPA_API is executing other API calls concurrently */
        lock (Clients)
        {
            Clients.Add(Response);
        }             

        try
        {
            while (!HttpContext.RequestAborted.IsCancellationRequested)
            {
                // A line starting with ":" is an SSE comment; it keeps the connection open and
                // shows no event.
                await Send(Response, ":\n\n");
                // The delay ignores RequestAborted, so a disconnect is seen up to 30 seconds later
                // or on a failed write.
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }
        catch
        {
            // Write failures on a closed connection end the stream; the finally block still
            // unregisters it.
            return;
        }
        finally
        {

            lock (Clients)
            {
                Clients.Remove(Response);
            }
        }
    }


    private static async Task Send(HttpResponse response, string text)
    {
        // Table entries disappear with the response, so semaphores are not kept for closed
        // clients.
        var writeLock = WriteLocks.GetValue(response, _ => new SemaphoreSlim(1, 1));
        await writeLock.WaitAsync();
        try
        {
            await response.WriteAsync(text);
            // Flushing pushes each event out now instead of leaving it buffered.
            await response.Body.FlushAsync();
        }
        finally
        {
            writeLock.Release();
        }
    }

    // This method can be called from other controllers to notify connected clients
    public static async Task NotifyClientsAsync<T>(Notification<T> message, DAccess da = null)
    {
        List<HttpResponse> clientsCopy;
        lock (Clients)
        {
            // Sending happens on a copy so the lock is never held across awaits.
            clientsCopy = Clients.ToList();
        }

        if (message.nType == NotificationType.Notification)
        {
            // da must be non-null for this type; Data that is not a Notification is passed as
            // null.
            da.SaveNotification(message.Data as Notification);
        }

        foreach (var client in clientsCopy)
        {
            try
            {
                var json = JsonConvert.SerializeObject(message);
                await Send(client, $"data: {json}\n\n");
            }
            catch
            {
                lock (Clients)
                {
                    // The client's own finally block also removes it; Remove does nothing if it is
                    // already gone.
                    Clients.Remove(client);                       
                }
            }
        }
    }
}
