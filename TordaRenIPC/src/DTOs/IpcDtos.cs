/*
 * Carries one license-check exchange over the pipe: Request holds the operation, serial and model
 * sent out, and Response holds the outcome, a failure reason and licensing details.
 */
using System;

namespace TordaRen.IPC.DTOs
{
    public class Request
    {
        public string op { get; set; }
        public string serial { get; set; }
        public string model { get; set; }
    }

    public class Response
    {
        public bool ok { get; set; }
        public string reason { get; set; }

        public string serial { get; set; }
        public string model { get; set; }
        public string licensedModel { get; set; }
        public DateTime? expiresUtc { get; set; }
        public DateTime? checkedUtc { get; set; }
    }
}
