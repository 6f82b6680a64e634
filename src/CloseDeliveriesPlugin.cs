/*
 * Runs a periodic background check over the front's delivery orders that sends cooked courier
 * deliveries and closes finished ones without user action. A timer drives CheckDeliveries, which
 * makes three passes over the current delivery orders: courier orders not yet on the way are sent,
 * delivered courier orders are paid and given a close time, and pickup orders are paid. Orders
 * with a payment type listed in ProhibitedPayments, or whose payments don't add up to the result
 * sum, are skipped. Each send or close retries while the order is open elsewhere. Successful
 * closes are recorded in ClosedDeliveriesCache, which a change notification prunes when a delivery
 * leaves the closed status.
 */
using Get.Front.AutomaticallyCloseDeliveries.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace Get.Front.AutomaticallyCloseDeliveries
{
    /// <summary>
    /// The module id here is the same number that the license error messages below report.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class CloseDeliveriesPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the timer and the notification subscription; being static, it is shared by every
        /// instance of the plugin and is disposed in Dispose.
        /// </summary>
        private static readonly CompositeDisposable _subscribers = new CompositeDisposable();
        /// <summary>
        /// Guard flag for CheckDeliveries: 1 while a check is running, 0 otherwise, changed only
        /// through Interlocked so timer callbacks on different threads see one value.
        /// </summary>
        private int _isChecking;

        public CloseDeliveriesPlugin()
        {
            try
            {
                // Due time zero runs the first check at once. The period comes from settings in
                // seconds. Each send or close can sleep up to about 30 seconds, so a timer callback
                // that starts before the previous one ends is skipped.
                _subscribers.Add(new Timer(CheckDeliveries, null,
                    TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(Settings.Default.TimeToCheckDeliveries))
                );
                // When a delivery this plugin recorded as closed changes to any status other than
                // Closed, its id is dropped from the cache, so the cache follows deliveries that
                // were reopened.
                _subscribers.Add(PluginContext.Notifications.DeliveryOrderChanged
                    .Select(e => e.Entity)
                    .Where(d => ClosedDeliveriesCache.Contains(d.DeliveryId))
                    .Where(d => !d.DeliveryStatus.Equals(DeliveryStatus.Closed))
                    .Subscribe(d =>
                    {
                        ClosedDeliveriesCache.Delete(d.DeliveryId);
                    })
                );
                // Runs after the timer is started, so with a due time of zero the first check can
                // already be running on a timer thread while these logs are written.
                FillCouriersInLog();
                FillPaymentsInLog();
                PluginContext.Operations.AddNotificationMessage("Плагин CloseDeliveriesPlugin успешно запущен!",
                    "CloseDeliveriesPlugin");
            }
            catch (LicenseRestrictionException)
            {
                // Startup stops at the failing call; the user sees an error and the log records
                // the expected module id.
                PluginContext.Log.Error($"Licence for plugin mismatch, expected id: {21016318}");
                PluginContext.Operations.AddErrorMessage(
                    $"Для плагина {nameof(CloseDeliveriesPlugin)} нет лицензии с id: {21016318}. Пожалуйста обратитесь в службу технической поддержки!",
                    "CloseDeliveriesPlugin");
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(
                    "Непредвиденная ошибка при запуске CloseDeliveriesPlugin. Пожалуйста обратитесь в службу технической поддержки!",
                    "CloseDeliveriesPlugin");
                PluginContext.Log.Error($"Got {ex.GetType().Name} in CloseDeliveriesPlugin", ex);
            }
        }

        private void CheckDeliveries(object state)
        {
            // Exchange sets the flag to 1 and returns its old value; an old value of 1 means
            // another callback is still inside this method, so this one returns without work.
            // Example: with a 10-second period and a check that takes 25 seconds, the callbacks at
            // 10 and 20 seconds both return here.
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            {
                return;
            }

            try
            {
                // The host's delivery payment time option is read on every check, so a change to
                // it takes effect on the next tick.
                var deliverySettings = PluginContext.Operations.GetHostDeliverySettings();
                var isSettingsRequiredDeliveryToPay =
                    deliverySettings.DeliveryPaymentTimeOption == DeliveryPaymentTimeOption.WhenClosed;

                // Send candidates are courier deliveries whose status is below OnWay in the enum's
                // order, whose non-deleted items are all Cooked (an order with no such items
                // passes, as All is true on an empty set), and that have no payment whose type id,
                // as a string, appears in ProhibitedPayments.
                var allActualDeliveries = PluginContext.Operations.GetDeliveryOrders(false).Where(d =>
                        d.OrderType.OrderServiceType.Equals(OrderServiceTypes.DeliveryByCourier)).Where(d => d.DeliveryStatus <
                            DeliveryStatus.OnWay)
                    .Where(d => d.Items.Cast<IOrderCookingItem>().Where(i => !i.Deleted).All(
                        i => i.Status == OrderItemStatus.Cooked))
                    .Where(d => !d.Payments.Any(p => Settings.Default.ProhibitedPayments.Contains(p.Type.Id.ToString()))).ToList();

                PluginContext.Log.Info($"Current delivery settings {(isSettingsRequiredDeliveryToPay ? "required" : "not required")} paid delivery before sending!");

                // When payment happens at close, a send candidate must also have payments that sum
                // exactly to its result sum; otherwise it is dropped and
                // ValidateDeliveryOrderPayments raises a warning.
                if (isSettingsRequiredDeliveryToPay)
                {
                    allActualDeliveries = allActualDeliveries
                        .Where(d => d.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                        .Where(d => ValidateDeliveryOrderPayments(d, true))
                        .ToList();
                }

                // Orders are sent one by one on this thread; an exception other than the two
                // handled inside TrySendServedDeliveryOrder leaves ForEach and skips both close
                // passes until the next tick.
                allActualDeliveries.ForEach(TrySendServedDeliveryOrder);

                // Courier close pass over a newly loaded list: only Delivered orders that are not
                // pickup, carry no prohibited payment and whose payments equal the result sum are
                // closed.
                PluginContext.Operations.GetDeliveryOrders(false).Where(d =>
                        d.DeliveryStatus.Equals(DeliveryStatus.Delivered)).Where(d =>
                        !d.OrderType.OrderServiceType.Equals(OrderServiceTypes.DeliveryByClient))
                    .Where(d => !d.Payments.Any(p => Settings.Default.ProhibitedPayments.Contains(p.Type.Id.ToString())))
                    .ToList().Where(d => ValidateDeliveryOrderPayments(d))
                    .ToList().ForEach(TryCloseDeliveryOrder);

                // Pickup pass: DeliveryByClient orders below Closed whose live items are all
                // cooked are paid directly, with no send step and no close time set.
                PluginContext.Operations.GetDeliveryOrders(false)
                    .Where(d => d.OrderType.OrderServiceType.Equals(OrderServiceTypes.DeliveryByClient))
                    .Where(d => d.DeliveryStatus < DeliveryStatus.Closed)
                    .Where(d => d.Items.Cast<IOrderCookingItem>().Where(i => !i.Deleted).All(i => i.Status == OrderItemStatus.Cooked))
                    .Where(d => !d.Payments.Any(p => Settings.Default.ProhibitedPayments.Contains(p.Type.Id.ToString())))
                    .ToList().Where(d => ValidateDeliveryOrderPayments(d))
                    .ToList().ForEach(TryCloseDeliveryOrder);

            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(
                    "Непредвиденная ошибка при попытке закрыть заказ CloseDeliveriesPlugin. Пожалуйста обратитесь в службу технической поддержки!",
                    "CloseDeliveriesPlugin");
                PluginContext.Log.Error($"Got {ex.GetType().Name} in CheckDeliveries", ex);
            }
            finally
            {
                // Runs even when a pass throws, so one failed check never blocks later ticks.
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }

        /// <summary>
        /// Compares the total of all payments with the order's result sum by exact equality.
        /// Example: payments of 500 and 300 give 800; with a result sum of 850 the order is
        /// rejected with a log warning and a user warning, while a result sum of 800 passes. An
        /// order with no payments sums to 0 and passes only if its result sum is 0. The flag only
        /// switches the wording between send and close.
        /// </summary>
        private static bool ValidateDeliveryOrderPayments(IDeliveryOrder deliveryOrder, bool isCallFromSendMethod = false)
        {
            var paymentsSum = deliveryOrder.Payments.Sum(p => p.Sum);

            if (paymentsSum == deliveryOrder.ResultSum)
            {
                return true;
            }
            
            PluginContext.Log.Warn($"Delivery order {deliveryOrder.Number} {deliveryOrder.Id} can't {(isCallFromSendMethod ? "send" : "closed")}, because his payment types sum: {paymentsSum} not equals result sum: {deliveryOrder.ResultSum}!");
            PluginContext.Operations.AddWarningMessage(
                $"Невозможно {(isCallFromSendMethod ? "отправить" : "закрыть")} доставочный заказ {deliveryOrder.Number}, так как сумма его платежей {paymentsSum} не равна итоговой сумме заказа {deliveryOrder.ResultSum}!",
                "CloseDeliveriesPlugin");
            return false;
        }

        /// <summary>
        /// Assigns the default courier when none is set, then prepares and sends the order. The
        /// loop condition is checked after callsCount is raised, so attempts 1 through 6 run and
        /// the loop stops after the sixth fails. Only EntityAlreadyInUseException leads to a retry;
        /// a missing default courier or a NotSupportedException ends the loop at once, and any
        /// other exception goes up to CheckDeliveries.
        /// </summary>
        private void TrySendServedDeliveryOrder(IDeliveryOrder deliveryOrder)
        {
            PluginContext.Log.Info($"Trying to send delivery order {deliveryOrder.Id} {deliveryOrder.Number}");

            var isDeliveryOrderSent = false;
            var callsCount = 0;

            do
            {
                callsCount++;
                PluginContext.Log.Info($"Attempt to send: {callsCount}...");

                try
                {
                    if (deliveryOrder.Courier == null)
                    {
                        var defaultCourier =
                            PluginContext.Operations.TryGetUserById(Settings.Default.DefaultCourierId);
                        // A missing default courier is reported and ends all attempts for this
                        // order, which stays unsent until a later tick finds it again.
                        if (defaultCourier is null)
                        {
                            PluginContext.Log.Info($"Can't find courier by entered id: {Settings.Default.DefaultCourierId} from config, check the settings property DefaultCourierId!");
                            PluginContext.Operations.AddErrorMessage($"Не удается найти курьера по указаному id: {Settings.Default.DefaultCourierId} из конфиг файла, проверьте правильность ввода и повторите попытку!",
                                "CloseDeliveriesPlugin");
                            break;
                        }

                        // The current copy is loaded before each change, so every operation works
                        // on the state left by the previous one rather than on the snapshot from
                        // the query in CheckDeliveries.
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);

                        PluginContext.Operations.ChangeDeliveryCourier(true, deliveryOrder, defaultCourier,
                            PluginContext.Operations.GetDefaultCredentials());
                    }

                    // A NotSupportedException from preparing or sending is reported as the host's
                    // payment settings forbidding the send, and the loop ends without retrying.
                    try
                    {
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);

                        PluginContext.Operations.PrepareDeliveryForSending(deliveryOrder, PluginContext.Operations.GetDefaultCredentials());

                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);

                        PluginContext.Operations.SendDelivery(deliveryOrder, PluginContext.Operations.GetDefaultCredentials());
                    }
                    catch (NotSupportedException)
                    {
                        PluginContext.Operations.AddErrorMessage("Текущие настройки оплаты доставки не позволяют произвести отправку, пожалуйста измените настройку в iiko office проводить оплату при отправке!",
                            "CloseDeliveriesPlugin");
                        PluginContext.Log.Error("The current delivery payment settings do not allow sending, please change the setting in iiko office to make payments!");
                        break;
                    }

                    // Reached only when SendDelivery returned without throwing; this ends the
                    // loop.
                    isDeliveryOrderSent = true;
                    PluginContext.Operations.AddNotificationMessage(
                        $"Заказ {deliveryOrder.Number} был успешно отправлен", "CloseDeliveriesPlugin");
                    PluginContext.Log.Info(
                        $"Delivery order {deliveryOrder.Number} {deliveryOrder.Id} was successfully send!");
                }
                catch (EntityAlreadyInUseException)
                {
                    // The order is open in the front; after warning the user, the thread waits 5
                    // seconds before the next attempt, so six blocked attempts hold this check for
                    // about 30 seconds.
                    PluginContext.Log.Warn("Got EntityAlreadyInUseException order was open in iiko front, plugin can't send it now, retrying to send through 5 second...");
                    PluginContext.Operations.AddWarningMessage($"В данный момент невозможно отправить доставку {deliveryOrder.Number}, так как она открыта на iiko front, выйдете из заказа доставки для успешной отправки!",
                        "CloseDeliveriesPlugin");
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            while (callsCount <= 5 && isDeliveryOrderSent == false);
        }

        /// <summary>
        /// Closes one order with the same retry rules as sending: up to six attempts, a 5-second
        /// wait after each EntityAlreadyInUseException, and other exceptions passed up. Pickup
        /// orders are only paid; other orders are paid if not yet closed and then get the current
        /// local time as their close time.
        /// </summary>
        private void TryCloseDeliveryOrder(IDeliveryOrder deliveryOrder)
        {
            PluginContext.Log.Info(
                $"Trying to close delivery order {deliveryOrder.Id} {deliveryOrder.Number} order type {Enum.GetName(typeof(OrderServiceTypes), deliveryOrder.OrderType.OrderServiceType)}");

            var isDeliverClosed = false;
            var callsCount = 0;

            do
            {
                callsCount++;
                PluginContext.Log.Info($"Attempt to closing: {callsCount}...");

                try
                {
                    if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient)
                    {
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                        // The payment check is repeated on the freshly loaded order, as its
                        // payments may have changed since the query; a mismatch ends the loop
                        // without retrying.
                        if (!ValidateDeliveryOrderPayments(deliveryOrder))
                        {
                            break;
                        }
                        PluginContext.Operations.PayOrder(deliveryOrder, true,
                        PluginContext.Operations.GetDefaultCredentials());
                    }
                    else
                    {
                        // Status is read from the copy held before this attempt; if it is already
                        // Closed, payment is skipped and only the close time is set.
                        if (deliveryOrder.Status != OrderStatus.Closed)
                        {
                            deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                            PluginContext.Operations.PayOrder(deliveryOrder, true,
                            PluginContext.Operations.GetDefaultCredentials());
                        }

                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                        PluginContext.Operations.SetDeliveryCloseTime(DateTime.Now, deliveryOrder,
                        PluginContext.Operations.GetDefaultCredentials());
                    }

                    isDeliverClosed = true;
                    // The DeliveryId is taken from the last loaded copy of the order; the
                    // subscription in the constructor removes it again if the delivery later
                    // leaves the Closed status.
                    ClosedDeliveriesCache.AddOrUpdate(deliveryOrder.DeliveryId);
                    PluginContext.Operations.AddNotificationMessage(
                        $"Заказ {deliveryOrder.Number} был успешно закрыт", "CloseDeliveriesPlugin");
                    PluginContext.Log.Info(
                        $"Delivery order {deliveryOrder.Number} {deliveryOrder.Id} was successfully closed!");
                }
                catch (EntityAlreadyInUseException)
                {
                    PluginContext.Log.Warn("Got EntityAlreadyInUseException order was open in iiko front, plugin can't close it now, retrying to close through 5 second...");
                    PluginContext.Operations.AddWarningMessage($"В данный момент невозможно закрыть доставку {deliveryOrder.Number}, так как она открыта на iiko front, выйдете из заказа доставки для успешного закрытия!",
                        "CloseDeliveriesPlugin");
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            while (callsCount <= 5 && isDeliverClosed == false);
        }

        /// <summary>
        /// Logs couriers assigned to the current department by Id and Name; DefaultCourierId is
        /// looked up among users by such an id with TryGetUserById.
        /// </summary>
        private void FillCouriersInLog()
        {
            var allCouriers = PluginContext.Operations.GetUsers(false).Where(u =>
                u.AssignedToCurrentDepartment && u.Type == UserType.Courier).ToList();

            PluginContext.Log.Info("========== Active users ==========");
            allCouriers.ForEach(delegate(IUser employee)
            {
                PluginContext.Log.Info($"Id: {employee.Id} Name: {employee.Name}");
            });
            PluginContext.Log.Info("==================================");
        }

        /// <summary>
        /// Logs enabled, visible payment types; their Id, as text, is the form that CheckDeliveries
        /// compares with ProhibitedPayments entries.
        /// </summary>
        private void FillPaymentsInLog()
        {
            var allPaymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => p.IsEnabled && !p.IsHidden).ToList();

            PluginContext.Log.Info("========== Active payments ==========");
            allPaymentTypes.ForEach(delegate(IPaymentType payment)
            {
                PluginContext.Log.Info($"Id: {payment.Id} Name: {payment.Name}");
            });
            PluginContext.Log.Info("=====================================");
        }

        /// <summary>
        /// Disposing the shared container stops the timer and ends the notification subscription;
        /// being static, it affects every instance.
        /// </summary>
        public void Dispose()
        {
            _subscribers?.Dispose();
        }
    }
}
