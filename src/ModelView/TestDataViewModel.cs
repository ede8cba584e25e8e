/*
 * Carries a test's name, description, center number, UID and date, with no behavior.
 */
using System;

namespace KravMagaMobile.ModelView
{
    public class TestDataViewModel
    {
           public string Name { get; set; }
           public string Description { get; set; }
           public int Center { get; set; }
           public string UID { get; set; }
           public DateTime TestDate { get; set; }
    }
}
