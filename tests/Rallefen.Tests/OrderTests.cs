/*
 * Tests the order board: delivering pays the reward and empties the order's lines until a refresh
 * refills them, discarding pays nothing and refills only after an hour, and delivery needs every
 * line in the bag, with any bonus item added on top.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class OrderTests
    {
        [Fact]
        public void DeliveringAnOrderPaysAndANewOneComesAfterTheRefresh()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal(3, s.orders.Count);
            OrderInstance order = s.orders[0];
            // Fill the bag with exactly what each line asks for, so delivery succeeds.
            foreach (OrderLine line in order.lines) Bag.Add(s, line.item, line.qty);
            int reward = order.reward;
            double cookies = s.cookies;

            Assert.StartsWith($"Encargo entregado: +{reward} cookies", b.DeliverOrder(order.id).message);
            Assert.Equal(cookies + reward, s.cookies);
            // The same OrderInstance stays on the board with empty lines, so a second delivery
            // reports that there is no order.
            Assert.Empty(order.lines);
            Assert.Equal(1, s.ordersDelivered);
            Assert.Equal("No hay encargo", b.DeliverOrder(order.id).message);

            b.Tick(0.25, new List<string>());                               // 10 minutes later
            Assert.NotEmpty(order.lines);
            Assert.Equal(1, s.boardUpdates);
        }

        [Fact]
        public void ADiscardedOrderPaysNothingAndComesBackAnHourLater()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            OrderInstance order = s.orders[1];
            Assert.Equal("Encargo descartado: llega otro en 1 h", b.DiscardOrder(order.id).message);
            Assert.Equal(500, s.cookies);
            Assert.Empty(order.lines);
            Assert.Equal("No hay encargo", b.DiscardOrder(order.id).message);
            // Three quarters of an hour is not enough; the extra quarter completes the full hour
            // and the lines come back.
            b.Tick(0.75, new List<string>());
            Assert.Empty(order.lines);
            b.Tick(0.25, new List<string>());
            Assert.NotEmpty(order.lines);
        }

        [Fact]
        public void AnOrderNeedsAllItsLinesAndAGoldOneGivesItsBonus()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            OrderInstance order = s.orders[2];
            s.inventory.Clear();
            foreach (OrderLine line in order.lines) Bag.Add(s, line.item, line.qty);
            // Taking away one unit of the first line leaves the bag one short, which blocks the
            // whole delivery.
            Bag.Add(s, order.lines[0].item, -1);
            Assert.Equal("Te faltan cosas para este encargo", b.DeliverOrder(order.id).message);

            Bag.Add(s, order.lines[0].item);
            // A bonus set by hand appends the bonus item's name to the message and adds one
            // voucher to the bag.
            order.bonus = "skin_voucher";
            Assert.EndsWith(" + Vale de skin", b.DeliverOrder(order.id).message);
            Assert.Equal(1, Bag.Count(s, "skin_voucher"));
        }
    }
}
