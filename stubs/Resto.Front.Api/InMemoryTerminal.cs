// Stand-in for the host terminal: an in-memory terminal behind the plugin API's calls. It keeps no
// data on disk and shows no screens; messages and log lines go to the console and stay readable here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public class InMemoryTerminal : IOperationService, INotificationService, ILog
    {
        private readonly Dictionary<Guid, DeliveryOrder> orders = new Dictionary<Guid, DeliveryOrder>();
        private readonly HashSet<Guid> openOrders = new HashSet<Guid>();
        private readonly ConcurrentDictionary<string, string> customData = new ConcurrentDictionary<string, string>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> changes = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();

        public List<IUser> Users { get; } = new List<IUser>();
        public List<IPaymentType> PaymentTypes { get; } = new List<IPaymentType>();
        public DeliverySettings DeliverySettings { get; } = new DeliverySettings();
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> LogLines { get; } = new ConcurrentQueue<string>();

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => changes;

        public void AddOrder(DeliveryOrder order)
        {
            lock (orders) orders[order.Id] = order;
        }

        /// <summary>A user opens the order on the terminal (true) or leaves it (false).</summary>
        public void SetOpen(Guid orderId, bool open)
        {
            lock (orders)
                if (open) openOrders.Add(orderId);
                else openOrders.Remove(orderId);
        }

        /// <summary>The terminal's own status change, as when a user reopens a delivery.</summary>
        public void SetDeliveryStatus(Guid orderId, DeliveryStatus status) => Change(orderId, o => o.DeliveryStatus = status);

        public IDeliverySettings GetHostDeliverySettings() => DeliverySettings;

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted)
        {
            // includeDeleted is ignored, and every stored order comes back because orders in this
            // stub carry no deleted flag, unlike the terminal, which leaves deleted orders out
            // when the argument is false.
            lock (orders) return orders.Values.ToList();
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId)
        {
            lock (orders) return orders[orderId];
        }

        /// <summary>
        /// includeDeleted is ignored here, so users are never filtered by deletion as they are on
        /// the terminal.
        /// </summary>
        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => Users.ToList();
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes.ToList();
        public ICredentials GetDefaultCredentials() => new Credentials();

        public void ChangeDeliveryCourier(bool force, IDeliveryOrder order, IUser courier, ICredentials credentials) =>
            Change(order.Id, o => o.Courier = courier);

        public void PrepareDeliveryForSending(IDeliveryOrder order, ICredentials credentials) =>
            Change(order.Id, o => o.DeliveryStatus = DeliveryStatus.Waiting);

        public void SendDelivery(IDeliveryOrder order, ICredentials credentials) =>
            Change(order.Id, o => o.DeliveryStatus = DeliveryStatus.OnWay);

        /// <summary>Closes the order; a pickup order's delivery closes with it.</summary>
        public void PayOrder(IDeliveryOrder order, bool processPayments, ICredentials credentials) => Change(order.Id, o =>
        {
            // processPayments and the order's payment items are ignored: this stub only sets the
            // statuses, while the terminal takes the order's payments when it closes it.
            o.Status = OrderStatus.Closed;
            if (o.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient) o.DeliveryStatus = DeliveryStatus.Closed;
        });

        public void SetDeliveryCloseTime(DateTime closeTime, IDeliveryOrder order, ICredentials credentials) => Change(order.Id, o =>
        {
            o.CloseTime = closeTime;
            o.DeliveryStatus = DeliveryStatus.Closed;
        });

        public string TryGetCustomData(string key) => customData.TryGetValue(key, out var value) ? value : null;
        public void AddOrUpdateCustomData(string key, string value) => customData[key] = value;

        public void AddNotificationMessage(string message, string source) => Write(Messages, "notification", message);
        public void AddWarningMessage(string message, string source) => Write(Messages, "warning", message);
        public void AddErrorMessage(string message, string source) => Write(Messages, "error", message);

        public void Info(string message) => Write(LogLines, "log info", message);
        public void Warn(string message) => Write(LogLines, "log warn", message);
        public void Error(string message, Exception exception = null) =>
            Write(LogLines, "log error", exception == null ? message : $"{message}: {exception}");

        private static void Write(ConcurrentQueue<string> lines, string kind, string text)
        {
            var line = $"[{kind}] {text}";
            Console.WriteLine(line);
            lines.Enqueue(line);
        }

        /// <summary>Each change makes a new state of the order; the ones handed out before stay as they were.</summary>
        private void Change(Guid orderId, Action<DeliveryOrder> change)
        {
            lock (orders)
            {
                if (openOrders.Contains(orderId))
                    throw new EntityAlreadyInUseException($"Order {orderId} is open on the terminal");
                var order = orders[orderId].Copy();
                change(order);
                orders[orderId] = order;
                changes.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order));
            }
        }

        private class Credentials : ICredentials { }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid DeliveryId { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public IOrderType OrderType { get; set; }
        public IReadOnlyList<IOrderCookingItem> Items { get; set; } = new List<IOrderCookingItem>();
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public decimal ResultSum { get; set; }
        public IUser Courier { get; set; }
        public OrderStatus Status { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? CloseTime { get; set; }

        internal DeliveryOrder Copy() => (DeliveryOrder)MemberwiseClone();
    }

    public class OrderType : IOrderType
    {
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class CookingItem : IOrderCookingItem
    {
        public bool Deleted { get; set; }
        public OrderItemStatus Status { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool AssignedToCurrentDepartment { get; set; } = true;
        public UserType Type { get; set; }
    }

    public class DeliverySettings : IDeliverySettings
    {
        public DeliveryPaymentTimeOption DeliveryPaymentTimeOption { get; set; }
    }
}
