/*
 * Represents one named control reached through JSON-RPC over the shared TcpConnection. Get sends
 * Control.Get with a fresh id and registers ProcessResponse to handle the reply. The Set overloads
 * send Control.Set with no handler, so nothing local changes after a Set. ProcessResponse
 * refreshes the three cached values and then raises ValueChanged. ControlName must be set first,
 * since every request carries it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BriveMex.JRPC;

namespace BriveMex.Control
{
    public class ControlBase
    {
        /// <summary>
        /// Starting with an empty delegate lets ProcessResponse raise the event with no subscribers
        /// without a null check.
        /// </summary>
        public event EventHandler<EventArgs> ValueChanged = delegate { };
        public ControlBase()
        {

        }

        public string ControlName { get; set; }
        public string StringValue { get; set; }
        public double IntValue { get; set; }
        public bool BoolValue { get; set; }

        public void Get()
        {
            var id = JrpcHelpers.NewId();
            WelteMex.Connection.TcpConnection.SendData(id, ProcessResponse, JrpcHelpers.GetRequestString(id, "Control.Get",
                new string[] { this.ControlName })); 
        }

        public void Set(int value)
        {
            var id = JrpcHelpers.NewId();
            WelteMex.Connection.TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Control.Set",
                new { Name = this.ControlName, Value = value }));
        }

        public void Set(string value)
        {
            var id = JrpcHelpers.NewId();
            WelteMex.Connection.TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Control.Set",
                new { Name = this.ControlName, Value = value }));
        }

        public void Set(bool value)
        {
            var id = JrpcHelpers.NewId();
            WelteMex.Connection.TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Control.Set",
                new { Name = this.ControlName, Value = value }));
        }

        private void ProcessResponse(string data)
        {
            var response = JToken.Parse(data);

            // result[0].Value is read as a double. Any nonzero value makes BoolValue true, so 0.5
            // gives true. IntValue keeps the double unrounded, so 0.5 stays 0.5.
            this.BoolValue = Convert.ToBoolean(response["result"][0]["Value"].Value<double>());
            this.IntValue = Convert.ToDouble(response["result"][0]["Value"].Value<double>());
            this.StringValue = response["result"][0]["String"].Value<string>();

            //Feedbacks
            ValueChanged(this, new EventArgs());
        }
    }
}
