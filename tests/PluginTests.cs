using System.Collections.Specialized;
using Get.Front.AutomaticallyCloseDeliveries;
using Get.Front.AutomaticallyCloseDeliveries.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Brd;
using Xunit;

namespace Tests;

/// <summary>
/// One terminal and one plugin for the whole process, as in the host, set up past the licence check.
/// The plugin's own timer does the work; each test seeds orders of its own and waits for the result.
/// </summary>
public class PluginTests
{
    private static readonly InMemoryTerminal Terminal = new();
    /// <summary>
    /// Numbers start at 101 and stay unique, so a WaitFor on one order's message never matches
    /// another test's order.
    /// </summary>
    private static int lastNumber = 100;
    private static readonly User Courier = new() { Name = "Курьер", Type = UserType.Courier };
    private static readonly PaymentType Cash = new() { Name = "Наличные" }, Prohibited = new() { Name = "Бонусы" };
    /// <summary>
    /// Field initializers run in textual order. Terminal, Courier and Cash must exist before Seed
    /// uses them, and this order must exist before Start writes its DeliveryId into the stored
    /// record.
    /// </summary>
    private static readonly DeliveryOrder ClosedBeforeStart = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.Closed);
    /// <summary>
    /// Touching any static field runs every initializer here, so the plugin starts before the first
    /// test seeds anything.
    /// </summary>
    private static readonly IFrontPlugin Plugin = Start();

    private static IFrontPlugin Start()
    {
        Terminal.Users.AddRange([Courier, new User { Name = "Официант" }]);
        Terminal.PaymentTypes.AddRange([Cash, Prohibited, new PaymentType { Name = "Скрытый", IsHidden = true }]);
        // This is a record kept from an earlier run, holding a delivery that the plugin never
        // closes in this process.
        Terminal.AddOrUpdateCustomData("ClosedDeliveriesCache", $"[\"{ClosedBeforeStart.DeliveryId}\"]");
        // This value of 1 gives the 1 s tick that the sleeps in OrderOpenOnTerminal count on.
        Settings.Default["TimeToCheckDeliveries"] = 1;
        Settings.Default["ProhibitedPayments"] = new StringCollection { Prohibited.Id.ToString() };
        Settings.Default["DefaultCourierId"] = Courier.Id;
        // The context is set before the plugin is constructed, as the host does.
        PluginContext.Operations = Terminal;
        PluginContext.Notifications = Terminal;
        PluginContext.Log = Terminal;
        return new CloseDeliveriesPlugin();
    }

    private static DeliveryOrder Seed(OrderServiceTypes type, DeliveryStatus status, decimal paid = 100,
        PaymentType payment = null, bool open = false, params CookingItem[] items)
    {
        var order = new DeliveryOrder
        {
            Number = Interlocked.Increment(ref lastNumber), OrderType = new OrderType { OrderServiceType = type },
            DeliveryStatus = status, ResultSum = 100, Payments = [new PaymentItem { Type = payment ?? Cash, Sum = paid }],
            Items = items.Length > 0 ? items : [new CookingItem { Status = OrderItemStatus.Cooked }],
        };
        // The order is marked open before it is added, so no tick can see it unmarked and send it
        // first.
        Terminal.SetOpen(order.Id, open);
        Terminal.AddOrder(order);
        return order;
    }

    /// <summary>
    /// The terminal replaces an order with a new copy on every change. Assert.Same against the
    /// seeded object therefore proves nothing changed it.
    /// </summary>
    private static IDeliveryOrder Now(DeliveryOrder order) => Terminal.GetDeliveryOrderById(order.Id);
    private static bool Said(string text) => Terminal.Messages.Any(m => m.Contains(text));
    private static bool Stored(DeliveryOrder order) =>
        Terminal.TryGetCustomData("ClosedDeliveriesCache").Contains(order.DeliveryId.ToString());

    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void Start_NotifiesAndLogsCouriersAndVisiblePaymentTypes()
    {
        Assert.NotNull(Plugin);
        // No wait is needed here: the start notice is already written once the constructor has
        // returned.
        Assert.True(Said("Плагин CloseDeliveriesPlugin успешно запущен!"));
        var log = string.Join("\n", Terminal.LogLines);
        Assert.Contains($"Id: {Courier.Id} Name: Курьер", log);
        Assert.Contains($"Id: {Cash.Id} Name: Наличные", log);
        Assert.DoesNotContain("Официант", log);
        Assert.DoesNotContain("Скрытый", log);
    }

    [Fact]
    public void CookedCourierOrder_GetsDefaultCourierAndIsSent()
    {
        var order = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New);
        WaitFor(() => Said($"Заказ {order.Number} был успешно отправлен"));
        Assert.Equal(DeliveryStatus.OnWay, Now(order).DeliveryStatus);
        Assert.Equal(Courier.Id, Now(order).Courier.Id);
    }

    [Fact]
    public void DeliveredCourierOrder_IsPaidClosedAndStored()
    {
        var order = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.Delivered);
        WaitFor(() => Said($"Заказ {order.Number} был успешно закрыт"));
        Assert.Equal(OrderStatus.Closed, Now(order).Status);
        Assert.Equal(DeliveryStatus.Closed, Now(order).DeliveryStatus);
        Assert.True(Stored(order));
    }

    [Fact]
    public void CookedPaidPickupOrder_IsClosed()
    {
        var order = Seed(OrderServiceTypes.DeliveryByClient, DeliveryStatus.New);
        WaitFor(() => Said($"Заказ {order.Number} был успешно закрыт"));
        Assert.Equal(OrderStatus.Closed, Now(order).Status);
        Assert.Equal(DeliveryStatus.Closed, Now(order).DeliveryStatus);
    }

    [Fact]
    public void ReopenedDeliveries_AreDroppedFromStoredRecord()
    {
        var order = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.Delivered);
        WaitFor(() => Stored(order));
        Assert.True(Stored(ClosedBeforeStart));
        Terminal.SetDeliveryStatus(order.Id, DeliveryStatus.OnWay);
        Terminal.SetDeliveryStatus(ClosedBeforeStart.Id, DeliveryStatus.OnWay);
        // This assertion doesn't wait, because the subject calls subscribers inside
        // SetDeliveryStatus, so the record must already be updated.
        Assert.False(Stored(order));
        Assert.False(Stored(ClosedBeforeStart));
    }

    [Fact]
    public void UncookedItemsAndProhibitedPayments_LeaveOrdersUntouched()
    {
        var uncooked = new CookingItem { Status = OrderItemStatus.Added };
        var untouched = new[]
        {
            Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New, items: uncooked),
            Seed(OrderServiceTypes.DeliveryByClient, DeliveryStatus.New, items: uncooked),
            Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New, payment: Prohibited),
            Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.Delivered, payment: Prohibited),
            Seed(OrderServiceTypes.DeliveryByClient, DeliveryStatus.New, payment: Prohibited),
        };
        var deletedUncooked = new CookingItem { Status = OrderItemStatus.Added, Deleted = true };
        var sent = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New, items: deletedUncooked);
        var closed = Seed(OrderServiceTypes.DeliveryByClient, DeliveryStatus.New, items: deletedUncooked);
        // The orders in untouched were seeded earlier, so by the time this one closes, ticks have
        // already passed over them.
        WaitFor(() => Said($"Заказ {closed.Number} был успешно закрыт"));
        Assert.Equal(DeliveryStatus.OnWay, Now(sent).DeliveryStatus);
        Assert.All(untouched, order => Assert.Same(order, Now(order)));
    }

    [Fact]
    public void PaymentsNotEqualToResultSum_WarnAndLeaveOrder()
    {
        var underpaid = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.Delivered, paid: 50);
        // The payment of 50 against a ResultSum of 100 blocks closing.
        WaitFor(() => Said($"Невозможно закрыть доставочный заказ {underpaid.Number}, так как сумма его платежей 50"));
        Assert.Same(underpaid, Now(underpaid));

        // With WhenClosed, an order paid 0 may not be sent. The finally block restores WhenSent,
        // because the terminal is shared by all tests.
        Terminal.DeliverySettings.DeliveryPaymentTimeOption = DeliveryPaymentTimeOption.WhenClosed;
        try
        {
            var unpaid = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New, paid: 0);
            WaitFor(() => Said($"Невозможно отправить доставочный заказ {unpaid.Number}"));
            Assert.Same(unpaid, Now(unpaid));
        }
        finally
        {
            Terminal.DeliverySettings.DeliveryPaymentTimeOption = DeliveryPaymentTimeOption.WhenSent;
        }
    }

    [Fact]
    public void UnknownDefaultCourier_ShowsErrorAndSendsNothing()
    {
        var missing = Guid.NewGuid();
        Settings.Default["DefaultCourierId"] = missing;
        try
        {
            var order = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New);
            // Only lines after this order's send attempt count, so an earlier courier error can't
            // satisfy the wait.
            WaitFor(() => Terminal.LogLines.SkipWhile(l => !l.Contains($"send delivery order {order.Id}"))
                .Any(l => l.Contains($"Can't find courier by entered id: {missing}")));
            Assert.True(Said($"Не удается найти курьера по указаному id: {missing}"));
            Assert.Same(order, Now(order));
        }
        finally
        {
            Settings.Default["DefaultCourierId"] = Courier.Id;
        }
    }

    [Fact]
    public void OrderOpenOnTerminal_WarnsAndIsSentOnlyOnceReleased()
    {
        var order = Seed(OrderServiceTypes.DeliveryByCourier, DeliveryStatus.New, open: true);
        WaitFor(() => Said($"невозможно отправить доставку {order.Number}"));
        Thread.Sleep(TimeSpan.FromSeconds(3)); // ticks of 1 s go on while the send retries
        Assert.Same(order, Now(order));
        Terminal.SetOpen(order.Id, false);
        WaitFor(() => Said($"Заказ {order.Number} был успешно отправлен"));
        Thread.Sleep(TimeSpan.FromSeconds(6)); // past any other retry's 5 s sleep
        Assert.Equal(DeliveryStatus.OnWay, Now(order).DeliveryStatus);
        // Exactly one success notice must appear, so retries after the release must not send the
        // order again.
        Assert.Single(Terminal.Messages, m => m.Contains($"Заказ {order.Number} был успешно отправлен"));
    }
}
