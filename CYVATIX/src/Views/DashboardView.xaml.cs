/*
 * Reads everything once, at construction. Today's paid sales, dated by PaidAt or else SaleDate,
 * give the revenue and the count. Products give a total and a count of those with stock of at most
 * 10.
 */
using CYVATIX.Data;
using System;
using System.Linq;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();

            using var db=new AppDbContext();

            var sales=db.Sales.Where(s=>s.IsPaid).ToList().Where(s=>(s.PaidAt ?? s.SaleDate).Date==DateTime.Today).ToList();

            Revenue.Text=$"{sales.Sum(a=>a.TotalAmount):N2} ₺";
            Count.Text=sales.Count.ToString();

            Products.Text=db.Products.Count().ToString();
            Low.Text=db.Products.Count(p=>p.Stock<=10).ToString();
        }
    }
}
