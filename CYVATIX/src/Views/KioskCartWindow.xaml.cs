/*
 * Models a kiosk shopping cart and shows it in a WPF window where the customer changes quantities,
 * removes lines and picks a payment method. Each cart line prices itself from its product and
 * chosen extras. The window keeps the caller's list and rebuilds every row through Render after
 * each change, so totals and the checkout button stay in step with the list. Checkout reveals the
 * payment panel, and card payment sets PaymentChoice before closing with a true dialog result for
 * the caller to read.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CYVATIX.Models;

namespace CYVATIX.Views
{
    public sealed record KioskExtraSelection(int Id,int GroupId,string GroupName,string Name,decimal Price);
    public sealed class KioskCartLine
    {
        public Product Product{get;init;}=new();
        public decimal Quantity{get;set;}=1;
        public List<KioskExtraSelection> Extras{get;init;}=new();
        /// <summary>
        /// Adds every extra's price to the product price, so a 50.00 product with extras of 5.00
        /// and 0 gives 55.00, and a quantity of 2 makes Total 110.00.
        /// </summary>
        public decimal UnitPrice=>Product.Price+Extras.Sum(x=>x.Price);
        public decimal Total=>UnitPrice*Quantity;
        /// <summary>
        /// Free extras show only their name, while priced ones append their surcharge in TL.
        /// </summary>
        public string ExtraText=>Extras.Count==0 ? "" : string.Join(", ", Extras.Select(x=>x.Price>0?$"{x.Name} (+{x.Price:N2} TL)":x.Name));
        /// <summary>
        /// Extra ids are sorted so the same extras picked in any order give the same key, e.g.
        /// product 7 with extras 3 and 1 gives "7:1,3".
        /// </summary>
        public string Signature=>Product.Id+":"+string.Join(",", Extras.Select(x=>x.Id).OrderBy(x=>x));
    }

    public partial class KioskCartWindow : Window
    {
        /// <summary>
        /// Holds the caller's own list instance, so quantity changes and removals made here are
        /// visible to the caller after the window closes.
        /// </summary>
        private readonly List<KioskCartLine> cart;
        /// <summary>
        /// Stays empty unless card payment is chosen.
        /// </summary>
        public string PaymentChoice{get;private set;}="";

        public KioskCartWindow(List<KioskCartLine> cart)
        {
            InitializeComponent();
            this.cart=cart;
            Render();
        }

        /// <summary>
        /// Rebuilds every row from scratch; each button stores its line in Tag so the click
        /// handlers know which line to change.
        /// </summary>
        private void Render()
        {
            ItemsPanel.Children.Clear();
            foreach(var c in cart.ToList())
            {
                var d = new Border{
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(234,236,240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(15),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0,0,0,10)
                };

                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

                var left = new StackPanel();
                left.Children.Add(new TextBlock{Text=c.Product.Name, FontSize=18, FontWeight=FontWeights.ExtraBold, Foreground=new SolidColorBrush(Color.FromRgb(16,24,40)), TextWrapping=TextWrapping.Wrap});
                if(!string.IsNullOrWhiteSpace(c.ExtraText))left.Children.Add(new TextBlock{Text=c.ExtraText, FontSize=13, Foreground=new SolidColorBrush(Color.FromRgb(102,112,133)), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,4,0,0)});
                // The 0.### format drops trailing zeros, so 2 shows as "2" and 1.5 as "1.5".
                left.Children.Add(new TextBlock{Text=$"{c.Quantity:0.###} × {c.UnitPrice:N2} TL", FontSize=14, FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(71,84,103)), Margin=new Thickness(0,7,0,0)});
                g.Children.Add(left);

                var right = new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
                right.Children.Add(new TextBlock{Text=$"{c.Total:N2} TL",Width=120,FontSize=18,FontWeight=FontWeights.ExtraBold,VerticalAlignment=VerticalAlignment.Center,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,0,12,0)});
                var minus=new Button{Content="−",Tag=c,Width=44,Height=44,FontSize=22,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,6,0)};
                minus.Click+=Minus_Click;right.Children.Add(minus);
                var plus=new Button{Content="+",Tag=c,Width=44,Height=44,FontSize=20,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,6,0)};
                plus.Click+=Plus_Click;right.Children.Add(plus);
                var rem=new Button{Content="SİL",Tag=c,Width=58,Height=44,Background=new SolidColorBrush(Color.FromRgb(254,226,226)),Foreground=new SolidColorBrush(Color.FromRgb(185,28,28)),FontWeight=FontWeights.Bold,BorderThickness=new Thickness(0)};
                rem.Click+=Remove_Click;right.Children.Add(rem);
                Grid.SetColumn(right,1);
                g.Children.Add(right);

                d.Child=g;ItemsPanel.Children.Add(d);
            }
            var total = cart.Sum(x=>x.Total);
            TotalText.Text=$"{total:N2} TL";
            CheckoutButton.IsEnabled=cart.Count>0;
            // Hides the payment panel once the last line is removed, so payment cannot go ahead on
            // an empty cart.
            if(cart.Count==0)PaymentPanel.Visibility=Visibility.Collapsed;
        }

        /// <summary>
        /// Any quantity at or below zero after the decrement removes the line, e.g. 0.5 becomes
        /// -0.5 and is dropped.
        /// </summary>
        private void Minus_Click(object sender,RoutedEventArgs e){if(sender is Button b&&b.Tag is KioskCartLine l){l.Quantity-=1;if(l.Quantity<=0)cart.Remove(l);Render();}}
        private void Plus_Click(object sender,RoutedEventArgs e){if(sender is Button b&&b.Tag is KioskCartLine l){l.Quantity+=1;Render();}}
        private void Remove_Click(object sender,RoutedEventArgs e){if(sender is Button b&&b.Tag is KioskCartLine l){cart.Remove(l);Render();}}

        private void Checkout_Click(object sender,RoutedEventArgs e)
        {
            // Ignores checkout on an empty cart.
            if(cart.Count==0)return;
            CheckoutButton.Visibility=Visibility.Collapsed;
            PaymentPanel.Visibility=Visibility.Visible;
        }

        private void CardPay_Click(object sender,RoutedEventArgs e)
        {
            PaymentChoice="KART";
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult=true;
        }

        /// <summary>
        /// Closing this way leaves DialogResult unset and PaymentChoice empty, so ShowDialog
        /// returns false.
        /// </summary>
        private void Close_Click(object sender,RoutedEventArgs e)=>Close();
    }
}
