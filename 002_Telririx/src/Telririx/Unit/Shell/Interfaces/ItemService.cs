/*
 * Keeps a static table of known item types, the GBP coins and notes listed by value plus an Unused
 * entry, and looks up one entry by value and currency code.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public static class ItemService
  {
    /// <summary>
    /// Returns the first entry whose Value and CurrencyCode both match, or null if none does. For
    /// example, FindByValue(20) gives the GB0020 coin. The currency comparison is ordinal and
    /// case-sensitive, so "gbp" matches nothing.
    /// </summary>
    public static ItemType FindByValue(int value, string currencyCode = "GBP")
    {
      // The Unused entry has a null currency, so FindByValue(0) with the default "GBP" returns
      // null, while FindByValue(0, null) returns Unused.
      var result = Array.Find(ItemTypes, i => i.Value == value && i.CurrencyCode == currencyCode);
      return result;
    }

    /// <summary>
    /// A public, static and assignable array, so callers can change its entries. Array.Find scans
    /// it in order, so the first matching entry wins.
    /// </summary>
    public static ItemType[] ItemTypes = {
      new ItemType() { Id = 0, ItemCode = ItemCode.Unused, Name="Unused", Value = 0, CurrencyCode = null, Form = "N/A" },
      new ItemType() { Id = 1, ItemCode = ItemCode.GB000001, Name="GB0001", Value = 1, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 2, ItemCode = ItemCode.GB000002, Name="GB0002", Value = 2, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 5, ItemCode = ItemCode.GB000005, Name="GB0005", Value = 5, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 10, ItemCode = ItemCode.GB000010, Name="GB0010", Value = 10, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 20, ItemCode = ItemCode.GB000020, Name="GB0020", Value = 20, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 50, ItemCode = ItemCode.GB000050, Name="GB0050", Value = 50, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 100, ItemCode = ItemCode.GB000100, Name="GB0100", Value = 100, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 200, ItemCode = ItemCode.GB000200, Name="GB0200", Value = 200, CurrencyCode = "GBP", Form = "Coin" },
      new ItemType() { Id = 500, ItemCode = ItemCode.GB000500, Name="GB0500", Value = 500, CurrencyCode = "GBP", Form = "Note" },
      new ItemType() { Id = 1000, ItemCode = ItemCode.GB001000, Name="GB1000", Value = 1000, CurrencyCode = "GBP", Form = "Note" },
      new ItemType() { Id = 2000, ItemCode = ItemCode.GB002000, Name="GB2000", Value = 2000, CurrencyCode = "GBP", Form = "Note" },
      new ItemType() { Id = 5000, ItemCode = ItemCode.GB002000, Name="GB5000", Value = 5000, CurrencyCode = "GBP", Form = "Note" }
    };
  }
}
