// Stand-in for the host terminal's plugin API: the types and members that the plugin calls, and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    /// <summary>A plugin class that the host finds, constructs and disposes.</summary>
    public interface IFrontPlugin : IDisposable { }

    /// <summary>The host's services, handed in by the host before it constructs a plugin.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface IOperationService
    {
        IDeliverySettings GetHostDeliverySettings();
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        ICredentials GetDefaultCredentials();
        void ChangeDeliveryCourier(bool force, IDeliveryOrder order, IUser courier, ICredentials credentials);
        void PrepareDeliveryForSending(IDeliveryOrder order, ICredentials credentials);
        void SendDelivery(IDeliveryOrder order, ICredentials credentials);
        void PayOrder(IDeliveryOrder order, bool processPayments, ICredentials credentials);
        void SetDeliveryCloseTime(DateTime closeTime, IDeliveryOrder order, ICredentials credentials);
        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception = null);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>The user with this id, or null.</summary>
        public static IUser TryGetUserById(this IOperationService operations, Guid userId) =>
            operations.GetUsers(false).FirstOrDefault(u => u.Id == userId);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module that the host checks before it lets the plugin class run.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryPaymentTimeOption { WhenSent, WhenClosed }

    public interface IDeliverySettings
    {
        DeliveryPaymentTimeOption DeliveryPaymentTimeOption { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum UserType { Employee, Courier }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool AssignedToCurrentDepartment { get; }
        UserType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed }

    /// <summary>In the order a delivery goes through: the plugin compares them with &lt;.</summary>
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Closed }

    public enum OrderServiceTypes { DeliveryByCourier, DeliveryByClient }

    public enum OrderItemStatus { Added, Cooked }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderCookingItem
    {
        bool Deleted { get; }
        OrderItemStatus Status { get; }
    }

    public interface IDeliveryOrder
    {
        Guid Id { get; }
        Guid DeliveryId { get; }
        int Number { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IOrderCookingItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        IUser Courier { get; }
        OrderStatus Status { get; }
        DeliveryStatus DeliveryStatus { get; }
    }
}
