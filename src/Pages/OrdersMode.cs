/*
 * Filters that choose which orders an OrdersPage lists.
 */
namespace BriraRo.Mobile.Pages;

public enum OrdersMode { All, Today, Pending, Awaiting, Dues, Mine, Patient }
