/*
 * The COM interface through which the office reaches EntryPoint: the class exposes no class
 * interface of its own, so late-bound callers dispatch through these three methods.
 */
using System;
using System.Runtime.InteropServices;

namespace PyramidOpenOfficeExtension
{
    [ComVisible(true)]
    [Guid("6C0E4A2D-8B1F-4E3A-9F52-7D1B3C84A960")]
    public interface IEntryPoint
    {
        void InsertField();
        void NewPyrActivity(String filePath);
        void PickFileAndInsert(String args);
    }
}
