using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SPA_API;
using SPA_API.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

[ApiController]
[Route("api/[controller]")]
public class EventsController : ControllerBase
{
    // This static list will hold all currently connected clients (browsers)
    private static readonly List<HttpResponse> Clients = new List<HttpResponse>();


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
                await Response.Body.WriteAsync(System.Text.Encoding.UTF8.GetBytes(":\n\n"));
                await Response.Body.FlushAsync();
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }
        catch
        {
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


    // This method can be called from other controllers to notify connected clients
    public static async Task NotifyClientsAsync<T>(Notification<T> message, DAccess da = null)
    {
        List<HttpResponse> clientsCopy;
        lock (Clients)
        {
            clientsCopy = Clients.ToList();
        }

        if (message.nType == NotificationType.Notification)
        {
            da.SaveNotification(message.Data as Notification);
        }

        foreach (var client in clientsCopy)
        {
            try
            {
                var json = JsonConvert.SerializeObject(message);
                await client.WriteAsync($"data: {json}\n\n");
                await client.Body.FlushAsync();
            }
            catch
            {
                lock (Clients)
                {
                    Clients.Remove(client);                       
                }
            }
        }
    }
}
