/*
 * Holder for one indexed name/value pair, overwritten in place by addNew.
 */
using System;

public class MultiValue
{
    public int index;
    public String name;
    public String value;

    public void addNew(int index, String name, String value)
    {
        this.index = index;
        this.name = name;
        this.value = value;
    }
}
