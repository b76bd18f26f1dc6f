/*
 * Accepts diagnostic messages two ways. SignalR clients can call ForwardMessage on the hub, which
 * rebroadcasts the text to every connected client. HTTP POSTs to the root are read as UTF-8 text
 * and handed to the injected IMessageForwarder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;

namespace Meldanix.Diagnostics.NTService.Controllers
{
    public class ForwarderHub : Hub
    {
        public async Task ForwardMessage(string jsonEncodedMessage)
        {
            // This path skips IMessageForwarder, so the AllowForwarding logging route is not
            // applied here.
            await Clients.All.SendAsync(Constants.RECEIVE_MESSAGE, jsonEncodedMessage);
        }
    }

    // For serving queries on '/'
    [Route("/")]
    [ApiController]
    public class MessageController : ControllerBase
    {
        private readonly IMessageForwarder _forwarder;

        public MessageController(IMessageForwarder forwarder)
        {
            _forwarder = forwarder;
        }

        [HttpPost]
        public async Task Post()
        {
            string body = null;
            using (StreamReader reader = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
            {
                // The whole body is read as one string; an empty body becomes an empty string,
                // which MessageForwarder.ForwardMessage ignores.
                body = await reader.ReadToEndAsync();
            }

            await _forwarder.ForwardMessage(body);
        }
    }
}
