/*
 * Provides the quick-sale weighing-ticket round trip, the layout for each sales channel, the scale
 * connection, order creation and removal, and the order header text. These methods share the
 * view's `initialChannel`, `tableId`, `orderId` and `claimedWeighTicketCode` fields, and each
 * opens its own `AppDbContext`. Saving a ticket stores the open, unpaid order's lines through
 * `WeighingTicketService.Save`, deletes that order and prints a barcode. Loading a ticket claims a
 * stored ticket by barcode, opens an order through `EnsureActiveOrder` and copies the ticket lines
 * into it. Once a ticket is claimed, its code is kept in `claimedWeighTicketCode`, and while it is
 * set both saving and loading refuse to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Runs only in the "Hızlı Satış" channel. It turns the current order's lines into a stored
    /// weighing ticket, deletes the source order, then prints. If printing fails, the ticket is
    /// still stored and its code is reported in the warning.
    /// </summary>
    private void QuickTicketSave_Click(object? sender, RoutedEventArgs e)
    {
        if (initialChannel != "Hızlı Satış")
        {
            return;
        }
        // `claimedWeighTicketCode` is set by `QuickTicketLoad_Click` when a ticket is pulled into
        // the till. Saving the basket while it is set would store the same goods again under a new
        // code.
        if (!string.IsNullOrWhiteSpace(claimedWeighTicketCode))
        {
            CyvatixDialog.ShowWarning("Kasaya alınmış tartım fişini tekrar kaydetmeyin. Önce tahsilatı tamamlayın.", "TARTIM");
            return;
        }
        try
        {
            using var db = new AppDbContext();
            // Lines with zero or negative quantity are left out. Ordering by Id keeps the ticket
            // lines in the order the items were added.
            var rows = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                .OrderBy(x => x.Id)
                .ToList();
            if (rows.Count == 0)
            {
                CyvatixDialog.ShowWarning("Önce tartım ürünlerini ekleyin.", "TARTIM");
                return;
            }
            // A discount line anywhere in the basket blocks the conversion, because ticket lines
            // carry only per-product prices and totals.
            if (rows.Any(RestaurantDiscountService.IsDiscount))
            {
                CyvatixDialog.ShowWarning("İskontolu sepet tartım barkoduna dönüştürülmez. Önce iskontoyu kaldırın.", "TARTIM");
                return;
            }
            var srcOrder = db.RestaurantOrders.Find(orderId);
            // The order must exist, be open, and have no sale and no payment linked to it.
            // Otherwise an exception is thrown so the outer catch shows the message.
            if (srcOrder == null || !srcOrder.IsOpen ||
                db.Sales.Any(x => x.RestaurantOrderId == srcOrder.Id) ||
                db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == srcOrder.Id))
            {
                throw new InvalidOperationException("Kaydedilecek açık ve ödenmemiş tartım sepeti bulunamadı.");
            }
            // Each order item maps one-to-one to a ticket line with the same product, quantity,
            // unit price, total and note. The returned data carries the `Code` used in the
            // messages and for printing.
            var data = WeighingTicketService.Save(rows.Select(x => new WeighingTicketLine
            {
                ProductId = x.ProductId,
                Name = x.ProductName,
                Quantity = x.Quantity,
                UnitPrice = x.Price,
                Total = x.Total,
                Note = x.Note
            }).ToList());
            // The order is read and checked again after the ticket is stored. Its items and the
            // order itself are removed only if it is still open and has no sale; otherwise the
            // ticket stays stored and the order is kept.
            var sourceOrder = db.RestaurantOrders.Find(orderId);
            if (sourceOrder != null && sourceOrder.IsOpen &&
                !db.Sales.Any(x => x.RestaurantOrderId == sourceOrder.Id))
            {
                db.RestaurantOrderItems.RemoveRange(rows);
                db.RestaurantOrders.Remove(sourceOrder);
                db.SaveChanges();
            }
            // Resetting `orderId` and the selection before `LoadOrder` makes the view show an
            // empty basket.
            orderId = 0;
            selectedOrderItemIds.Clear();
            LoadOrder();
            // Printing has its own try so that a printer error ends with a warning naming the
            // saved code, instead of reaching the outer "could not be saved" message.
            try
            {
                WeighingTicketPrintService.Print(data, null);
            }
            catch (Exception printEx)
            {
                CyvatixDialog.ShowWarning("Tartım kaydedildi: " + data.Code + ". Yazıcı hatası: " + printEx.Message, "BARKODLU FİŞ");
                return;
            }
            CyvatixDialog.ShowSuccess("Ödeme alınmadan tartım kaydedildi. Barkod: " + data.Code, "TARTIM FİŞİ");
        }
        catch (Exception ex)
        {
            // `GetBaseException` shows the innermost cause, for example a database error wrapped
            // inside another exception.
            CyvatixDialog.ShowWarning("Tartım fişi kaydedilemedi: " + ex.GetBaseException().Message, "TARTIM");
        }
    }

    /// <summary>
    /// Reverse of `QuickTicketSave_Click`. It reads the barcode box, claims the stored ticket,
    /// copies its lines into an open order, and then records the claimed code.
    /// </summary>
    private void QuickTicketLoad_Click(object? sender, RoutedEventArgs e)
    {
        if (initialChannel != "Hızlı Satış")
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(claimedWeighTicketCode))
        {
            CyvatixDialog.ShowWarning("Önce mevcut tartım fişinin ödemesini tamamlayın.", "TARTIM");
            return;
        }
        var barcode = (QuickTicketBarcodeBox.Text ?? "").Trim();
        try
        {
            using var db = new AppDbContext();
            // The current order may take ticket lines only if it has no positive-quantity items
            // and no payments. With `orderId` 0 the check is skipped.
            if (orderId > 0 &&
                (db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == orderId && x.Quantity > 0) ||
                 db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == orderId)))
            {
                CyvatixDialog.ShowWarning("Kasadaki sepet boş olmalı. Farklı müşterinin ürünlerini karıştırmayın.", "TARTIM");
                return;
            }
            // `Claim` receives the current `orderId`, which can still be 0 here because
            // `EnsureActiveOrder` runs only afterwards.
            var ticket = WeighingTicketService.Claim(barcode, orderId);
            EnsureActiveOrder();
            // A second context is opened after `EnsureActiveOrder`, so the order it found or
            // created is read fresh by id.
            using var orderDb = new AppDbContext();
            var order = orderDb.RestaurantOrders.Find(orderId);
            if (order == null || !order.IsOpen)
            {
                throw new InvalidOperationException("Hızlı satış adisyonu açılmadı.");
            }
            foreach (var line in ticket.Lines)
            {
                // Every ticket line's `ProductId` must exist in `Products`. The first missing one
                // throws before `SaveChanges`, so no items from this ticket are written to the
                // order.
                if (!orderDb.Products.Any(x => x.Id == line.ProductId))
                {
                    throw new InvalidOperationException("Tartım ürün kodu kasada bulunamadı: " + line.ProductId);
                }
                orderDb.RestaurantOrderItems.Add(new RestaurantOrderItem
                {
                    RestaurantOrderId = orderId,
                    ProductId = line.ProductId,
                    ProductName = line.Name,
                    Price = line.UnitPrice,
                    Quantity = line.Quantity,
                    Total = line.Total,
                    Note = line.Note
                });
            }
            // Appends a marker holding the ticket code to the order's note, and it is saved
            // together with the new items.
            order.Note += " [TARTIM:" + ticket.Code + "]";
            orderDb.SaveChanges();
            // `RecalculateOrder` runs after `SaveChanges` so that it works with the newly added
            // items.
            RecalculateOrder(orderDb);
            // Set only after every write has succeeded. While it holds a value, both saving and
            // loading a ticket stop at their first check.
            claimedWeighTicketCode = ticket.Code;
            QuickTicketBarcodeBox.Clear();
            LoadOrder();
            CyvatixDialog.ShowSuccess("Tartım ürünleri, ağırlık ve kayıtlı fiyatları kasaya aktarıldı. Ödeme alabilirsiniz.", "TARTIM FİŞİ");
        }
        catch (Exception ex)
        {
            CyvatixDialog.ShowWarning("Barkod okunamadı: " + ex.GetBaseException().Message, "TARTIM");
        }
    }

    /// <summary>
    /// Opens a small modal to edit the `CustomerName` of the quick-sale order, creating the order
    /// first if none is open.
    /// </summary>
    private void QuickName_Click(object? sender, RoutedEventArgs e)
    {
        if (initialChannel != "Hızlı Satış")
        {
            return;
        }
        EnsureActiveOrder();
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(orderId);
        if (order == null)
        {
            return;
        }
        // The dialog is owned by the hosting window so that `CenterOwner` places it over that
        // window.
        var owner = Window.GetWindow(this);
        var dialog = new Window
        {
            Title = "İSİM",
            Width = 390,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Etikete yazılacak isim",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0,0,0,7)
        });
        var box = new TextBox
        {
            Height = 40,
            FontSize = 18,
            Padding = new Thickness(8,5,8,5),
            Text = order.CustomerName ?? ""
        };
        panel.Children.Add(box);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0,14,0,0)
        };
        var clear = new Button
        {
            Content = "TEMİZLE",
            Width = 100,
            Height = 38,
            Margin = new Thickness(0,0,8,0)
        };
        var save = new Button
        {
            Content = "KAYDET",
            Width = 110,
            Height = 38,
            FontWeight = FontWeights.Bold
        };
        // TEMİZLE only empties the box. The empty value is still written when KAYDET is pressed,
        // which clears the stored name.
        clear.Click += (_, _) => box.Clear();
        // Setting `DialogResult` closes the modal and makes `ShowDialog` return true. Closing the
        // window any other way returns false or null and discards the edit.
        save.Click += (_, _) => dialog.DialogResult = true;
        buttons.Children.Add(clear);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // Focusing and selecting on `Loaded` lets the user's typing replace the existing name at
        // once.
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // `order` is still tracked by `db` from `Find`, so `SaveChanges` writes the trimmed name.
        order.CustomerName = box.Text.Trim();
        db.SaveChanges();
        LoadHeader();
        RefreshQuickNameButton();
    }

    /// <summary>
    /// Applies to the "Hızlı Satış" and "Masa" channels. In "Masa" the scale panel spans one column
    /// with a right margin and shares its row; in quick sale it spans two columns.
    /// </summary>
    private void ApplyQuickSaleScaleMode()
    {
        if (initialChannel != "Hızlı Satış" && initialChannel != "Masa")
        {
            return;
        }
        ScaleAndSendRow.Visibility = Visibility.Visible;
        QuickScalePanel.Visibility = Visibility.Visible;
        Grid.SetColumnSpan(QuickScalePanel, initialChannel == "Masa" ? 1 : 2);
        QuickScalePanel.Margin = initialChannel == "Masa"
            ? new Thickness(0,0,3,0)
            : new Thickness(0);
        ConnectSavedScale();
    }

    private void ApplyBarcodeSaleMode()
    {
        if (initialChannel != "Barkodlu Satış")
        {
            return;
        }
        BarcodeScalePanel.Visibility = Visibility.Visible;
        ConnectSavedScale();
        // The focus call is queued through `BeginInvoke` so it runs after the current work on the
        // dispatcher, once the panel is shown.
        Dispatcher.BeginInvoke(new Action(() => BarcodeBox.Focus()));
    }

    /// <summary>
    /// Connects only if a port name is saved and that port is currently available, compared
    /// case-insensitively. A baud rate of 0 or less falls back to 9600. The scale texts are
    /// refreshed whether or not a connection was made.
    /// </summary>
    private void ConnectSavedScale()
    {
        InitializeScalePanel();
        var settings = ScaleSettingsService.Load();
        if (!string.IsNullOrWhiteSpace(settings.PortName) &&
            ScaleService.GetAvailablePorts().Contains(settings.PortName, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                scaleService.Connect(
                    settings.PortName,
                    settings.BaudRate > 0 ? settings.BaudRate : 9600);
            }
            catch
            {
                // Bağlantı hatası satış akışını durdurmamalı.
            }
        }
        RefreshQuickScaleTexts();
    }

    /// <summary>
    /// Hides the bottom action bar and sets its row to zero height. The null checks let this run
    /// when those elements are absent.
    /// </summary>
    private void ApplyTablePaymentMode()
    {
        if (initialChannel != "Masa")
        {
            return;
        }
        if (BottomActionBorder != null)
            BottomActionBorder.Visibility = Visibility.Collapsed;
        if (BottomRow != null)
            BottomRow.Height = new GridLength(0);
    }

    /// <summary>
    /// In the counter channel, the standard, quick and package actions are hidden and only the
    /// order close button is shown.
    /// </summary>
    private void ApplyCounterSaleMode()
    {
        if (initialChannel != "Numaratör Satış")
        {
            return;
        }
        StandardPaymentActions.Visibility = Visibility.Collapsed;
        QuickPaymentActions.Visibility = Visibility.Collapsed;
        PackageOrderSendButton.Visibility = Visibility.Collapsed;
        CounterOrderCloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the Id of the active table with the lowest `SortOrder`, or 0 when no table is
    /// active.
    /// </summary>
    private static int GetFirstTableId()
    {
        using var db = new AppDbContext();
        return db.RestaurantTables
            .Where(x => x.IsActive)
            .OrderBy(x => x.SortOrder)
            .Select(x => x.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keeps the current order if it is still open. Otherwise it takes the open order on `tableId`,
    /// or creates one with the current channel and user. Unlike `EnsureOrder`, it never changes an
    /// existing order's channel.
    /// </summary>
    private void EnsureActiveOrder()
    {
        using var db = new AppDbContext();
        if (orderId > 0 && db.RestaurantOrders.Any(x => x.Id == orderId && x.IsOpen))
        {
            return;
        }
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == tableId && x.IsOpen);
        if (order == null)
        {
            order = new RestaurantOrder
            {
                RestaurantTableId = tableId,
                OpenedAt = DateTime.Now,
                IsOpen = true,
                OrderChannel = initialChannel,
                OpenedByUserName = UserSession.DisplayName
            };
            db.RestaurantOrders.Add(order);
            db.SaveChanges();
        }
        orderId = order.Id;
    }

    /// <summary>
    /// Deletes the current order when it is open, has no guests and has no positive-quantity items.
    /// </summary>
    private void RemoveOrderIfEmpty()
    {
        using var db = new AppDbContext();
        if (orderId <= 0)
        {
            return;
        }
        var order = orderId > 0 ? db.RestaurantOrders.Find(orderId) : null;
        if (order != null && order.IsOpen && order.GuestCount <= 0 && !db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == orderId && x.Quantity > 0))
        {
            // When `PreserveEmptyTrackedOrderClosure` returns true, the order is not removed, but
            // `SaveChanges` still runs and `orderId` is still reset to 0.
            if (!TsmAutoSyncService.PreserveEmptyTrackedOrderClosure(order))
            {
                db.RestaurantOrders.Remove(order);
            }
            db.SaveChanges();
            orderId = 0;
        }
    }

    /// <summary>
    /// In the "Numaratör Satış" channel a new order is always created, even when the table already
    /// has an open one. Other channels reuse the table's open order.
    /// </summary>
    private void EnsureOrder()
    {
        using var db = new AppDbContext();
        RestaurantOrder? order = null;
        if (!string.Equals(initialChannel, "Numaratör Satış", StringComparison.OrdinalIgnoreCase))
        {
            order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == tableId && x.IsOpen);
        }
        if (order == null)
        {
            order = new RestaurantOrder
            {
                RestaurantTableId = tableId,
                OpenedAt = DateTime.Now,
                IsOpen = true,
                OrderChannel = initialChannel,
                OpenedByUserName = UserSession.DisplayName
            };
            db.RestaurantOrders.Add(order);
            db.SaveChanges();
        }
        // An existing order's channel is overwritten with `initialChannel` whenever
        // `initialChannel` is not blank.
        if (!string.IsNullOrWhiteSpace(initialChannel) && order.OrderChannel != initialChannel)
        {
            order.OrderChannel = initialChannel;
            db.SaveChanges();
        }
        orderId = order.Id;
    }

    /// <summary>
    /// Raised at the end of `LoadHeader`, carrying the composed summary text.
    /// </summary>
    public event Action<string>? TableSummaryChanged;

    /// <summary>
    /// Builds the title, tooltip, summary and customer texts from the table and the current order.
    /// With `orderId` 0, `Find` returns null and the empty-table texts are used.
    /// </summary>
    private void LoadHeader()
    {
        using var db = new AppDbContext();
        var table = db.RestaurantTables.Find(tableId);
        var order = db.RestaurantOrders.Find(orderId);
        var tableName = TableRegionPrintLabel.ForTable(table, "MASA");
        var selectionInfo = order == null
            ? "Boş masa • Ürün seçildiğinde yeni adisyon açılır"
            : $"{order.OrderChannel} • Adisyon #{order.Id} • Açılış {order.OpenedAt:HH:mm}";

        TableTitleText.Text = order == null
            ? tableName
            : $"{tableName} · #{order.Id} · {order.OpenedAt:HH:mm}";
        TableTitleText.ToolTip = tableName + " • " + selectionInfo;
        // For example, order 42 opened at 14:05 gives "<table>  |  Adisyon #42  |  Açılış 14:05".
        // Reservation, merged-table and guest segments are then appended in that order.
        TableSummary = order == null
            ? tableName
            : $"{tableName}  |  Adisyon #{order.Id}  |  Açılış {order.OpenedAt:HH:mm}";
        if (order != null)
        {
            // The reservation name is appended only when a kitchen schedule time is also set.
            if (order.ScheduledKitchenAt.HasValue && !string.IsNullOrWhiteSpace(order.ReservationName))
            {
                TableSummary += $"  |  REZERVE: {order.ReservationName}";
            }
        }
        if (!string.IsNullOrWhiteSpace(order?.MergedTableNames))
        {
            TableSummary += "  |  BİRLEŞEN: " + order.MergedTableNames;
        }
        if (order?.GuestCount > 0)
        {
            TableSummary += $"  |  👤 {order.GuestCount} KİŞİ";
        }
        if (GuestCountButton != null)
        {
            // The guest-count button appears only in the "Masa" channel. Its caption shows the
            // guest count once it is above zero.
            GuestCountButton.Visibility = string.Equals(initialChannel, "Masa", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
            GuestCountButton.Content = order?.GuestCount > 0 ? $"👤 {order.GuestCount} KİŞİ" : "👤 KİŞİ SAYISI";
        }
        if (CustomerHistoryButton != null)
        {
            CustomerHistoryButton.Visibility = initialChannel == "Paket Satış" && !string.IsNullOrWhiteSpace(order?.CustomerPhone)
                ? Visibility.Visible : Visibility.Collapsed;
        }
        OrderTableSummaryText.Text = TableSummary;
        OrderTableSummaryText.ToolTip = TableSummary;
        TableSummaryChanged?.Invoke(TableSummary);
        OrderInfoText.Text = selectionInfo;
        // The text stays empty when there is no customer name. Otherwise the phone is appended
        // after the separator, even when it is blank.
        CustomerText.Text = string.IsNullOrWhiteSpace(order?.CustomerName)
            ? ""
            : order.CustomerName + " • " + order.CustomerPhone;
        ChannelText.Text = order?.OrderChannel ?? "Masa";
        if (QuickNameButton != null && initialChannel == "Hızlı Satış")
        {
            QuickNameButton.Content = string.IsNullOrWhiteSpace(order?.CustomerName) ? "👤 İSİM" : "👤 İSİM: " + order.CustomerName;
        }
    }
}
