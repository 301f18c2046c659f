/*
 * Reacts to an entity's status change. The handler first fills in numeric forms of the before and
 * after status names. Then, only for entities of class "Request", it sends an SMS to the recipient
 * when the status reaches "Sent" and to the sender when it reaches "Received". Reached compares
 * those numbers against a threshold, so it needs the decoration step to run first.
 */
using System;
using System.Collections.Generic;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Entities;
using Oblatec.Core.DataAccess.Queries;
using Newtonsoft.Json;
using Rebus.Extensions;
using Rebus.Handlers;

namespace Oblatec.Modules.Events
{
    public class EntityUpdateEvent
    {
        public int ID { get; set; }
        public PrimaryEntity Entity { get; set; }
        public string StatusBefore { get; set; }
        public int StatusNumericBefore { get; set; }
        public string StatusAfter { get; set; }
        public int StatusNumericAfter { get; set; }

        /// <summary>
        /// True only when this change crosses the threshold upward: if Numeric(status) is 3, before
        /// 2 and after 4 gives true, while before 3 gives false because the status was already
        /// reached.
        /// </summary>
        public bool Reached(string status)
        {
            return StatusNumericBefore < Core.Status.Numeric(status) && StatusNumericAfter >= Core.Status.Numeric(status);
        }
    }

    public class EntityUpdateEventHandler : IHandleMessages<EntityUpdateEvent>
    {
        private IEmailSender _emailSender;
        private ISmsSender _smsSender;
        
        public EntityUpdateEventHandler(IEmailSender emailSender, ISmsSender smsSender)
        {
            _emailSender = emailSender;
            _smsSender = smsSender;
        }

        private class Filter
        {
            public string EntityClass { get; set; }
            public string Reached { get; set; }
            public Dictionary<string, string> Fields { get; set; }
        }

        private class Destination
        {
            public string Type { get; set; }
            public string UserID { get; set; }
            public string URL { get; set; }
        }

        private class Rule
        {
            public Subscription Subscription { get; set; }
            public Filter Filter { get; set; }
            public Destination Destination { get; set; }
        }

        /// <summary>
        /// Decorate must run before Process, because Reached reads the numeric fields it sets; the
        /// returned task is already complete.
        /// </summary>
        public System.Threading.Tasks.Task Handle(EntityUpdateEvent ev)
        {
            Decorate(ev);
            Process(ev);
            Store(ev);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Process(EntityUpdateEvent ev)
        {
            if (ev.Entity.EClass == "Request") ProcessRequest(ev);
        }

        private void ProcessRequest(EntityUpdateEvent ev)
        {
            // The cast assumes that an entity whose EClass is "Request" is a Request instance; any
            // other type throws InvalidCastException here.
            Request request = (Request)ev.Entity;

            // The recipient is only notified when a non-blank RecipientID exists, while the
            // sender's notification below has no such check.
            if (ev.Reached("Sent") && !String.IsNullOrWhiteSpace(request.RecipientID))
                Notify(
                    GetSubscription(request.RecipientID, "RequestSent"), 
                    $"Request sent from {request.SentByID} [{request.ID}]",
                    $"Request type: {request.Type}\r\nDescription: {request.Description}"
                    );

            if (ev.Reached("Received"))
                Notify(
                    GetSubscription(request.SentByID, "RequestReceived"), 
                    $"Your request {request.ID} was received by {request.RecipientID}",
                    $"Request type: {request.Type}\r\nDescription: {request.Description}"
                    );
        }

        /// <summary>
        /// Builds an unsaved Subscription in memory with only the user ID and the type set.
        /// </summary>
        private Subscription GetSubscription(string userID, string type)
        {
            Subscription subscription = new Subscription();

            subscription.UserID = userID;
            subscription.Type = type;

            return subscription;
        }

        private void Notify(Subscription subscription, string title, string content)
        {
            // Only the title is sent, as an SMS to the subscription's user ID; the returned task
            // is not awaited, so Handle can complete before sending does.
            _smsSender.SendSmsAsync(subscription.UserID, title);
        }

        private void Decorate(EntityUpdateEvent ev)
        {
            ev.StatusNumericBefore = Core.Status.Numeric(ev.StatusBefore);
            ev.StatusNumericAfter = Core.Status.Numeric(ev.StatusAfter);
        }

        private void Store(EntityUpdateEvent ev)
        {

        }

        public void UpdateSubscriptionList(OblatecDBContext db)
        {
            foreach (Subscription subscription in db.Subscriptions)
            {

            }
        }
    }
}
