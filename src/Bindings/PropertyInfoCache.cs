/*
 * Builds and caches Avalonia ClrPropertyInfo descriptors for properties on the analytics view
 * model and its person filters and rows, the background task manager and its task entries, the
 * paragraph-init and progress-bar dialog models, the toast window and the edit-history window
 * model. Each public ...Info method checks its own static BoundProperty field. On the first call
 * it builds a descriptor from a name taken from EditHistoryStrings.TextTable, a getter delegate, a
 * setter delegate or null, and the declared property type, then stores and returns it. The private
 * getters and setters take the target as object and cast it to the concrete type, so callers must
 * pass an instance of that type.
 */
namespace Bindings;

internal partial class PropertyInfoCache
{
    /// <summary>
    /// Returns the descriptor for the person-total filter's session-count operator, building it
    /// only when its cache field is still null. It is typed string and carries both a getter and a
    /// setter delegate, so the descriptor allows reads and writes.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonTotalGridSessionCountOperatorInfo()
    {
        // The cast to object makes this a plain reference test that no == overload on the
        // descriptor type can change. A non-null field means an earlier call already built the
        // descriptor, and that same instance is returned.
        if ((object)BoundProperty160 != null)
        {
            return BoundProperty160;
        }
        
        // The name comes from GetEntry51, which the daily filter's session-count operator
        // descriptor also uses. The two descriptors still live in separate cache fields, so
        // sharing a name never makes one return the other.
        BoundProperty160 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry51(), new System.Func<object, object>(PersonTotalFilterSessionCountOperatorGetter), new System.Action<object, object>(PersonTotalFilterSessionCountOperatorSetter), typeof(string));
        return BoundProperty160;
    }

    /// <summary>
    /// Casts the target to PersonTotalGridFilter, so any other type throws InvalidCastException. A
    /// decimal? with no value boxes to null, so callers receive null rather than a zero.
    /// </summary>
    private static object GetPersonTotalGridSessionCountValue(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).SessionCountValue;
    }

    /// <summary>
    /// Unboxes b to decimal?. A null b clears the value and a boxed 12m stores 12. A boxed int 12
    /// throws InvalidCastException, because unboxing needs the exact underlying type.
    /// </summary>
    private static void SetPersonTotalGridSessionCountValue(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).SessionCountValue = (System.Nullable<decimal>) b;
    }

    /// <summary>
    /// The declared type is Nullable&lt;decimal&gt; to match the getter and setter above. The name
    /// comes from GetEntry52, which the daily filter's session-count value descriptor also uses.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonTotalGridSessionCountValueInfo()
    {
        if ((object)BoundProperty161 != null)
        {
            return BoundProperty161;
        }
        
        BoundProperty161 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry52(), new System.Func<object, object>(GetPersonTotalGridSessionCountValue), new System.Action<object, object>(SetPersonTotalGridSessionCountValue), typeof(System.Nullable<decimal>));
        return BoundProperty161;
    }

    /// <summary>
    /// Reads the total-duration operator string from a PersonTotalGridFilter; a target of any other
    /// type throws InvalidCastException at the cast.
    /// </summary>
    private static object GetPersonTotalGridTotalDurationOperator(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).TotalDurationOperator;
    }

    /// <summary>
    /// The (string) cast accepts a null b and stores null. A non-string object throws
    /// InvalidCastException before the property is touched.
    /// </summary>
    private static void SetPersonTotalGridTotalDurationOperator(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).TotalDurationOperator = (string) b;
    }

    /// <summary>
    /// This descriptor has its own cache field and name entry, GetEntry55, so building or reading
    /// it never touches the session-count descriptors.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonTotalGridTotalDurationOperatorInfo()
    {
        if ((object)BoundProperty162 != null)
        {
            return BoundProperty162;
        }
        
        BoundProperty162 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry55(), new System.Func<object, object>(GetPersonTotalGridTotalDurationOperator), new System.Action<object, object>(SetPersonTotalGridTotalDurationOperator), typeof(string));
        return BoundProperty162;
    }

    /// <summary>
    /// Returns the boxed minutes threshold, or null when the decimal? holds no value.
    /// </summary>
    private static object GetPersonTotalGridTotalDurationMinutes(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).TotalDurationMinutes;
    }

    /// <summary>
    /// Unboxes to decimal?: a boxed 90.5m stores 90.5 and null clears the field. A boxed double
    /// 90.5 throws InvalidCastException rather than being converted.
    /// </summary>
    private static void SetPersonTotalGridTotalDurationMinutes(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonTotalGridFilter) a).TotalDurationMinutes = (System.Nullable<decimal>) b;
    }

    /// <summary>
    /// Typed Nullable&lt;decimal&gt; and named from GetEntry56. Reads and writes both go through
    /// the two delegates just above.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonTotalGridTotalDurationMinutesInfo()
    {
        if ((object)BoundProperty163 != null)
        {
            return BoundProperty163;
        }
        
        BoundProperty163 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry56(), new System.Func<object, object>(GetPersonTotalGridTotalDurationMinutes), new System.Action<object, object>(SetPersonTotalGridTotalDurationMinutes), typeof(System.Nullable<decimal>));
        return BoundProperty163;
    }

    /// <summary>
    /// Reads the PersonTotalStats collection off AnalyticsViewModel; the target must be that view
    /// model, not one of its filters.
    /// </summary>
    private static object GetAnalyticsPersonTotalStats(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel) a).PersonTotalStats;
    }

    /// <summary>
    /// The descriptor has no setter, so it offers no write path that could replace the collection
    /// instance. Items change only through the collection itself.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonTotalStatsInfo()
    {
        if ((object)BoundProperty164 != null)
        {
            return BoundProperty164;
        }
        
        // Null in the setter slot makes this descriptor read-only. The declared type is the closed
        // generic ObservableCollection of PersonTotalDurationItem.
        BoundProperty164 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetPersonTotalStatsName(), new System.Func<object, object>(GetAnalyticsPersonTotalStats), null, typeof(System.Collections.ObjectModel.ObservableCollection<Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem>));
        return BoundProperty164;
    }

    /// <summary>
    /// Reads ScopeText from a PersonTotalDurationItem row; the target is the row object, not the
    /// view model that holds the collection.
    /// </summary>
    private static object GetPersonTotalDurationItemScopeText(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).ScopeText;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonTotalDurationItemScopeTextInfo()
    {
        if ((object)BoundProperty165 != null)
        {
            return BoundProperty165;
        }
        
        // GetEntry50 names the scope text here and in the daily filter and daily item descriptors.
        // Each has its own getter and cast, so the name alone never decides which type is read. No
        // setter is passed, so row scope text is read-only through this descriptor.
        BoundProperty165 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry50(), new System.Func<object, object>(GetPersonTotalDurationItemScopeText), null, typeof(string));
        return BoundProperty165;
    }

    /// <summary>
    /// Reads the user name from a total-duration row; the cast throws InvalidCastException if a
    /// daily row is passed instead.
    /// </summary>
    private static object GetPersonTotalDurationItemUserName(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).UserName;
    }

    /// <summary>
    /// Unlike ScopeText, the row's user name is writable here. A null b is stored as null.
    /// </summary>
    private static void SetPersonTotalDurationItemUserName(object a, object b)
    {
        ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).UserName = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonTotalDurationItemUserNameInfo()
    {
        if ((object)BoundProperty166 != null)
        {
            return BoundProperty166;
        }
        
        // GetEntry7 is also the name for the two other user-name descriptors, on the daily filter
        // and the daily row.
        BoundProperty166 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry7(), new System.Func<object, object>(GetPersonTotalDurationItemUserName), new System.Action<object, object>(SetPersonTotalDurationItemUserName), typeof(string));
        return BoundProperty166;
    }

    /// <summary>
    /// Returns the int count boxed on every read, so each call allocates a new box.
    /// </summary>
    private static object GetPersonTotalDurationItemSessionCount(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).SessionCount;
    }

    /// <summary>
    /// (int) b unboxes. A boxed 3 stores 3, a null b throws NullReferenceException, and a boxed
    /// long 3 throws InvalidCastException.
    /// </summary>
    private static void SetPersonTotalDurationItemSessionCount(object a, object b)
    {
        ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).SessionCount = (int) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonTotalDurationItemSessionCountInfo()
    {
        if ((object)BoundProperty167 != null)
        {
            return BoundProperty167;
        }
        
        // The declared type is int, which matches the unboxing in the setter. A binding that
        // supplies a value of another numeric type fails at the cast.
        BoundProperty167 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetSessionCountName(), new System.Func<object, object>(GetPersonTotalDurationItemSessionCount), new System.Action<object, object>(SetPersonTotalDurationItemSessionCount), typeof(int));
        return BoundProperty167;
    }

    /// <summary>
    /// Reads the preformatted duration text from a total row; it is a string, not a numeric
    /// duration.
    /// </summary>
    private static object GetPersonTotalDurationItemTotalDurationText(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonTotalDurationItem) a).TotalDurationText;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonTotalDurationItemTotalDurationTextInfo()
    {
        if ((object)BoundProperty168 != null)
        {
            return BoundProperty168;
        }
        
        // Read-only, with a null setter. GetTotalDurationTextName also names the daily row's
        // duration text descriptor.
        BoundProperty168 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetTotalDurationTextName(), new System.Func<object, object>(GetPersonTotalDurationItemTotalDurationText), null, typeof(string));
        return BoundProperty168;
    }

    /// <summary>
    /// Returns the PersonDailyFilter object held by AnalyticsViewModel.
    /// </summary>
    private static object GetAnalyticsPersonDailyFilter(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel) a).PersonDailyFilter;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyFilterInfo()
    {
        if ((object)BoundProperty169 != null)
        {
            return BoundProperty169;
        }
        
        // No setter is passed, so the filter instance itself cannot be replaced through this
        // descriptor. Its fields can still be written through the PersonDailyGridFilter
        // descriptors that follow, because those act on the filter object.
        BoundProperty169 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetPersonDailyFilterName(), new System.Func<object, object>(GetAnalyticsPersonDailyFilter), null, typeof(Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter));
        return BoundProperty169;
    }

    /// <summary>
    /// Reads ScopeText from the daily filter. Here it is a writable filter field, unlike the
    /// read-only scope text on the rows.
    /// </summary>
    private static object GetPersonDailyGridFilterScopeText(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).ScopeText;
    }

    /// <summary>
    /// Stores any string, including null, as the filter's scope text.
    /// </summary>
    private static void SetPersonDailyGridFilterScopeText(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).ScopeText = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterScopeTextInfo()
    {
        if ((object)BoundProperty170 != null)
        {
            return BoundProperty170;
        }
        
        // Shares the GetEntry50 name with both row scope-text descriptors, but it has a setter and
        // is typed for the filter class.
        BoundProperty170 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry50(), new System.Func<object, object>(GetPersonDailyGridFilterScopeText), new System.Action<object, object>(SetPersonDailyGridFilterScopeText), typeof(string));
        return BoundProperty170;
    }

    /// <summary>
    /// Reads the user-name filter value from a PersonDailyGridFilter.
    /// </summary>
    private static object GetPersonDailyGridFilterUserName(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).UserName;
    }

    /// <summary>
    /// The (string) cast passes null through unchanged; a non-string throws InvalidCastException.
    /// </summary>
    private static void SetPersonDailyGridFilterUserName(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).UserName = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterUserNameInfo()
    {
        if ((object)BoundProperty171 != null)
        {
            return BoundProperty171;
        }
        
        BoundProperty171 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry7(), new System.Func<object, object>(GetPersonDailyGridFilterUserName), new System.Action<object, object>(SetPersonDailyGridFilterUserName), typeof(string));
        return BoundProperty171;
    }

    /// <summary>
    /// Returns the filter date boxed, or null when no date is set.
    /// </summary>
    private static object GetPersonDailyGridFilterFilterDate(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).FilterDate;
    }

    /// <summary>
    /// Unboxes to DateTime?: null clears the date and a boxed DateTime stores it. A boxed
    /// DateTimeOffset throws InvalidCastException, because unboxing performs no conversion.
    /// </summary>
    private static void SetPersonDailyGridFilterFilterDate(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).FilterDate = (System.Nullable<System.DateTime>) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterFilterDateInfo()
    {
        if ((object)BoundProperty172 != null)
        {
            return BoundProperty172;
        }
        
        // Typed Nullable<DateTime> so that an empty date is a valid value; the name comes from
        // GetEntry57.
        BoundProperty172 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry57(), new System.Func<object, object>(GetPersonDailyGridFilterFilterDate), new System.Action<object, object>(SetPersonDailyGridFilterFilterDate), typeof(System.Nullable<System.DateTime>));
        return BoundProperty172;
    }

    /// <summary>
    /// Reads the session-count operator string on the daily filter, the counterpart of the
    /// person-total operator.
    /// </summary>
    private static object GetPersonDailyGridFilterSessionCountOperator(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).SessionCountOperator;
    }

    private static void SetPersonDailyGridFilterSessionCountOperator(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).SessionCountOperator = (string) b;
    }

    /// <summary>
    /// Same name entry, GetEntry51, as the person-total operator descriptor, but it is cached in
    /// its own field and casts to PersonDailyGridFilter.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterSessionCountOperatorInfo()
    {
        if ((object)BoundProperty173 != null)
        {
            return BoundProperty173;
        }
        
        BoundProperty173 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry51(), new System.Func<object, object>(GetPersonDailyGridFilterSessionCountOperator), new System.Action<object, object>(SetPersonDailyGridFilterSessionCountOperator), typeof(string));
        return BoundProperty173;
    }

    /// <summary>
    /// Returns the boxed session-count threshold, or null when it is unset.
    /// </summary>
    private static object GetPersonDailyGridFilterSessionCountValue(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).SessionCountValue;
    }

    /// <summary>
    /// A boxed 4m stores 4 and null clears the value. A boxed int 4 throws InvalidCastException.
    /// </summary>
    private static void SetPersonDailyGridFilterSessionCountValue(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).SessionCountValue = (System.Nullable<decimal>) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterSessionCountValueInfo()
    {
        if ((object)BoundProperty174 != null)
        {
            return BoundProperty174;
        }
        
        // Shares GetEntry52 with the person-total session-count value and is also typed
        // Nullable<decimal>.
        BoundProperty174 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry52(), new System.Func<object, object>(GetPersonDailyGridFilterSessionCountValue), new System.Action<object, object>(SetPersonDailyGridFilterSessionCountValue), typeof(System.Nullable<decimal>));
        return BoundProperty174;
    }

    /// <summary>
    /// Reads the work-duration operator string from the daily filter.
    /// </summary>
    private static object GetPersonDailyGridFilterWorkDurationOperator(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).WorkDurationOperator;
    }

    private static void SetPersonDailyGridFilterWorkDurationOperator(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).WorkDurationOperator = (string) b;
    }

    /// <summary>
    /// The name comes from GetEntry58; the descriptor has both delegates and is typed string.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterWorkDurationOperatorInfo()
    {
        if ((object)BoundProperty175 != null)
        {
            return BoundProperty175;
        }
        
        BoundProperty175 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry58(), new System.Func<object, object>(GetPersonDailyGridFilterWorkDurationOperator), new System.Action<object, object>(SetPersonDailyGridFilterWorkDurationOperator), typeof(string));
        return BoundProperty175;
    }

    /// <summary>
    /// Returns the boxed work-duration threshold in minutes, or null.
    /// </summary>
    private static object GetPersonDailyGridFilterWorkDurationMinutes(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).WorkDurationMinutes;
    }

    /// <summary>
    /// Unboxes to decimal?: a boxed 45m stores 45, and a null b clears the threshold.
    /// </summary>
    private static void SetPersonDailyGridFilterWorkDurationMinutes(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.PersonDailyGridFilter) a).WorkDurationMinutes = (System.Nullable<decimal>) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyGridFilterWorkDurationMinutesInfo()
    {
        if ((object)BoundProperty176 != null)
        {
            return BoundProperty176;
        }
        
        // Typed Nullable<decimal>, with the name taken from GetEntry59.
        BoundProperty176 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry59(), new System.Func<object, object>(GetPersonDailyGridFilterWorkDurationMinutes), new System.Action<object, object>(SetPersonDailyGridFilterWorkDurationMinutes), typeof(System.Nullable<decimal>));
        return BoundProperty176;
    }

    /// <summary>
    /// Reads the PersonDailyStats collection from AnalyticsViewModel.
    /// </summary>
    private static object GetAnalyticsPersonDailyStats(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel) a).PersonDailyStats;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyStatsInfo()
    {
        if ((object)BoundProperty177 != null)
        {
            return BoundProperty177;
        }
        
        // Read-only, with no setter. The declared type is the closed ObservableCollection of
        // PersonDailyDurationItem.
        BoundProperty177 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetPersonDailyStatsName(), new System.Func<object, object>(GetAnalyticsPersonDailyStats), null, typeof(System.Collections.ObjectModel.ObservableCollection<Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem>));
        return BoundProperty177;
    }

    /// <summary>
    /// Reads ScopeText from a PersonDailyDurationItem row.
    /// </summary>
    private static object GetPersonDailyDurationItemScopeText(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).ScopeText;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyDurationItemScopeTextInfo()
    {
        if ((object)BoundProperty178 != null)
        {
            return BoundProperty178;
        }
        
        // No setter is passed, so row scope text is read-only through this descriptor, matching
        // the person-total row.
        BoundProperty178 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry50(), new System.Func<object, object>(GetPersonDailyDurationItemScopeText), null, typeof(string));
        return BoundProperty178;
    }

    private static object GetPersonDailyDurationItemUserName(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).UserName;
    }

    /// <summary>
    /// Writable user name on the daily row; null is stored as is.
    /// </summary>
    private static void SetPersonDailyDurationItemUserName(object a, object b)
    {
        ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).UserName = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyDurationItemUserNameInfo()
    {
        if ((object)BoundProperty179 != null)
        {
            return BoundProperty179;
        }
        
        BoundProperty179 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry7(), new System.Func<object, object>(GetPersonDailyDurationItemUserName), new System.Action<object, object>(SetPersonDailyDurationItemUserName), typeof(string));
        return BoundProperty179;
    }

    /// <summary>
    /// Reads the row's date as preformatted text rather than as a DateTime.
    /// </summary>
    private static object GetPersonDailyDurationItemDateText(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).DateText;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyDurationItemDateTextInfo()
    {
        if ((object)BoundProperty180 != null)
        {
            return BoundProperty180;
        }
        
        // Read-only, and typed string rather than a date type.
        BoundProperty180 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetDateTextName(), new System.Func<object, object>(GetPersonDailyDurationItemDateText), null, typeof(string));
        return BoundProperty180;
    }

    /// <summary>
    /// Returns the daily row's session count, boxed as an int.
    /// </summary>
    private static object GetPersonDailyDurationItemSessionCount(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).SessionCount;
    }

    /// <summary>
    /// Unboxes to int: a boxed 2 stores 2, while null throws NullReferenceException.
    /// </summary>
    private static void SetPersonDailyDurationItemSessionCount(object a, object b)
    {
        ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).SessionCount = (int) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyDurationItemSessionCountInfo()
    {
        if ((object)BoundProperty181 != null)
        {
            return BoundProperty181;
        }
        
        // Shares GetSessionCountName with the person-total row's session-count descriptor.
        BoundProperty181 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetSessionCountName(), new System.Func<object, object>(GetPersonDailyDurationItemSessionCount), new System.Action<object, object>(SetPersonDailyDurationItemSessionCount), typeof(int));
        return BoundProperty181;
    }

    private static object GetPersonDailyDurationItemTotalDurationText(object a)
    {
        return ((Peltebex.ProofMate.Services.ActiveLogAnalytics.PersonDailyDurationItem) a).TotalDurationText;
    }

    public static Avalonia.Data.Core.IPropertyInfo PersonDailyDurationItemTotalDurationTextInfo()
    {
        if ((object)BoundProperty182 != null)
        {
            return BoundProperty182;
        }
        
        // Read-only duration text for daily rows, with the same name source as the total row's
        // duration text.
        BoundProperty182 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetTotalDurationTextName(), new System.Func<object, object>(GetPersonDailyDurationItemTotalDurationText), null, typeof(string));
        return BoundProperty182;
    }

    /// <summary>
    /// Reads the StatusText string from AnalyticsViewModel.
    /// </summary>
    private static object GetAnalyticsStatusText(object a)
    {
        return ((Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel) a).StatusText;
    }

    /// <summary>
    /// StatusText is writable through this setter, unlike the collections on the same view model.
    /// </summary>
    private static void SetAnalyticsStatusText(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Analytics.AnalyticsViewModel) a).StatusText = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo AnalyticsStatusTextInfo()
    {
        if ((object)BoundProperty183 != null)
        {
            return BoundProperty183;
        }
        
        // The name comes from GetEntry60; the descriptor is typed string and has both delegates.
        BoundProperty183 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry60(), new System.Func<object, object>(GetAnalyticsStatusText), new System.Action<object, object>(SetAnalyticsStatusText), typeof(string));
        return BoundProperty183;
    }

    /// <summary>
    /// Reads CloseCommand from BackgroundTaskManager.
    /// </summary>
    private static object GetBackgroundTaskManagerCloseCommand(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).CloseCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerCloseCommandInfo()
    {
        if ((object)BoundProperty184 != null)
        {
            return BoundProperty184;
        }
        
        // Read-only and typed as the non-generic IRelayCommand, so the command takes no typed
        // parameter.
        BoundProperty184 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetCloseCommandName(), new System.Func<object, object>(GetBackgroundTaskManagerCloseCommand), null, typeof(CommunityToolkit.Mvvm.Input.IRelayCommand));
        return BoundProperty184;
    }

    /// <summary>
    /// Reads the TaskList collection from BackgroundTaskManager.
    /// </summary>
    private static object GetBackgroundTaskManagerTaskList(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).TaskList;
    }

    /// <summary>
    /// Unlike the analytics collections, this one has a setter, so a binding can swap the whole
    /// collection instance. The cast accepts only that exact closed ObservableCollection type, or
    /// null.
    /// </summary>
    private static void SetBackgroundTaskManagerTaskList(object a, object b)
    {
        ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).TaskList = (System.Collections.ObjectModel.ObservableCollection<Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo>) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerTaskListInfo()
    {
        if ((object)BoundProperty185 != null)
        {
            return BoundProperty185;
        }
        
        BoundProperty185 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry264(), new System.Func<object, object>(GetBackgroundTaskManagerTaskList), new System.Action<object, object>(SetBackgroundTaskManagerTaskList), typeof(System.Collections.ObjectModel.ObservableCollection<Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo>));
        return BoundProperty185;
    }

    /// <summary>
    /// Reads the display name of a BackgroundTaskInfo entry.
    /// </summary>
    private static object GetBackgroundTaskInfoName(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Name;
    }

    private static void SetBackgroundTaskInfoName(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Name = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoNameInfo()
    {
        if ((object)BoundProperty186 != null)
        {
            return BoundProperty186;
        }
        
        BoundProperty186 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry62(), new System.Func<object, object>(GetBackgroundTaskInfoName), new System.Action<object, object>(SetBackgroundTaskInfoName), typeof(string));
        return BoundProperty186;
    }

    /// <summary>
    /// Returns the task type enum, boxed.
    /// </summary>
    private static object GetBackgroundTaskInfoType(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Type;
    }

    /// <summary>
    /// Unboxes b to BackgroundTaskType; a null b throws NullReferenceException.
    /// </summary>
    private static void SetBackgroundTaskInfoType(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Type = (Peltebex.ProofMate.Models.BackgroundTaskType) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoTypeInfo()
    {
        if ((object)BoundProperty187 != null)
        {
            return BoundProperty187;
        }
        
        BoundProperty187 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry64(), new System.Func<object, object>(GetBackgroundTaskInfoType), new System.Action<object, object>(SetBackgroundTaskInfoType), typeof(Peltebex.ProofMate.Models.BackgroundTaskType));
        return BoundProperty187;
    }

    /// <summary>
    /// Returns the task status enum, boxed.
    /// </summary>
    private static object GetBackgroundTaskInfoStatus(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Status;
    }

    /// <summary>
    /// Unboxes b to BackgroundTaskStatus; a null b throws NullReferenceException.
    /// </summary>
    private static void SetBackgroundTaskInfoStatus(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Status = (Peltebex.ProofMate.Models.BackgroundTaskStatus) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoStatusInfo()
    {
        if ((object)BoundProperty188 != null)
        {
            return BoundProperty188;
        }
        
        BoundProperty188 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry65(), new System.Func<object, object>(GetBackgroundTaskInfoStatus), new System.Action<object, object>(SetBackgroundTaskInfoStatus), typeof(Peltebex.ProofMate.Models.BackgroundTaskStatus));
        return BoundProperty188;
    }

    /// <summary>
    /// Reads the task message text.
    /// </summary>
    private static object GetBackgroundTaskInfoMessage(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Message;
    }

    private static void SetBackgroundTaskInfoMessage(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Message = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoMessageInfo()
    {
        if ((object)BoundProperty189 != null)
        {
            return BoundProperty189;
        }
        
        // GetEntry69 also names the toast window's message descriptor. Each keeps its own cache
        // field and target type.
        BoundProperty189 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry69(), new System.Func<object, object>(GetBackgroundTaskInfoMessage), new System.Action<object, object>(SetBackgroundTaskInfoMessage), typeof(string));
        return BoundProperty189;
    }

    /// <summary>
    /// Returns the start time boxed as a DateTime. It is not nullable, so it always has a value.
    /// </summary>
    private static object GetBackgroundTaskInfoStartTime(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).StartTime;
    }

    /// <summary>
    /// A null b throws NullReferenceException here, unlike the EndTime setter below, which accepts
    /// null.
    /// </summary>
    private static void SetBackgroundTaskInfoStartTime(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).StartTime = (System.DateTime) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoStartTimeInfo()
    {
        if ((object)BoundProperty190 != null)
        {
            return BoundProperty190;
        }
        
        BoundProperty190 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry71(), new System.Func<object, object>(GetBackgroundTaskInfoStartTime), new System.Action<object, object>(SetBackgroundTaskInfoStartTime), typeof(System.DateTime));
        return BoundProperty190;
    }

    /// <summary>
    /// Returns the end time boxed, or null while no end time is set.
    /// </summary>
    private static object GetBackgroundTaskInfoEndTime(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).EndTime;
    }

    /// <summary>
    /// Unboxes to DateTime?, so null is a valid value that clears the end time.
    /// </summary>
    private static void SetBackgroundTaskInfoEndTime(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).EndTime = (System.Nullable<System.DateTime>) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoEndTimeInfo()
    {
        if ((object)BoundProperty191 != null)
        {
            return BoundProperty191;
        }
        
        BoundProperty191 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry72(), new System.Func<object, object>(GetBackgroundTaskInfoEndTime), new System.Action<object, object>(SetBackgroundTaskInfoEndTime), typeof(System.Nullable<System.DateTime>));
        return BoundProperty191;
    }

    /// <summary>
    /// Reads ProgressPercentage as a double.
    /// </summary>
    private static object GetBackgroundTaskInfoProgressPercentage(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).ProgressPercentage;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoProgressPercentageInfo()
    {
        if ((object)BoundProperty192 != null)
        {
            return BoundProperty192;
        }
        
        // Read-only, with a null setter and a declared type of double.
        BoundProperty192 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry67(), new System.Func<object, object>(GetBackgroundTaskInfoProgressPercentage), null, typeof(double));
        return BoundProperty192;
    }

    /// <summary>
    /// Reads PauseTaskCommand from BackgroundTaskManager.
    /// </summary>
    private static object GetBackgroundTaskManagerPauseTaskCommand(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).PauseTaskCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerPauseTaskCommandInfo()
    {
        if ((object)BoundProperty193 != null)
        {
            return BoundProperty193;
        }
        
        // Typed IAsyncRelayCommand<string>, so the command runs asynchronously and takes a string
        // parameter. Continue, Open and Delete are typed as the synchronous IRelayCommand<string>.
        BoundProperty193 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetPauseTaskCommandName(), new System.Func<object, object>(GetBackgroundTaskManagerPauseTaskCommand), null, typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string>));
        return BoundProperty193;
    }

    /// <summary>
    /// Reads the string Id of a BackgroundTaskInfo entry.
    /// </summary>
    private static object GetBackgroundTaskInfoId(object a)
    {
        return ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Id;
    }

    /// <summary>
    /// The Id is writable here; a null b stores null.
    /// </summary>
    private static void SetBackgroundTaskInfoId(object a, object b)
    {
        ((Peltebex.ProofMate.Features.BackgroundTasks.BackgroundTaskInfo) a).Id = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskInfoIdInfo()
    {
        if ((object)BoundProperty194 != null)
        {
            return BoundProperty194;
        }
        
        BoundProperty194 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry61(), new System.Func<object, object>(GetBackgroundTaskInfoId), new System.Action<object, object>(SetBackgroundTaskInfoId), typeof(string));
        return BoundProperty194;
    }

    /// <summary>
    /// Reads ContinueTaskCommand; the command takes a string parameter.
    /// </summary>
    private static object GetBackgroundTaskManagerContinueTaskCommand(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).ContinueTaskCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerContinueTaskCommandInfo()
    {
        if ((object)BoundProperty195 != null)
        {
            return BoundProperty195;
        }
        
        BoundProperty195 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetContinueTaskCommandName(), new System.Func<object, object>(GetBackgroundTaskManagerContinueTaskCommand), null, typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<string>));
        return BoundProperty195;
    }

    /// <summary>
    /// Reads OpenCommand, typed IRelayCommand&lt;string&gt;.
    /// </summary>
    private static object GetBackgroundTaskManagerOpenCommand(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).OpenCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerOpenCommandInfo()
    {
        if ((object)BoundProperty196 != null)
        {
            return BoundProperty196;
        }
        
        BoundProperty196 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetOpenCommandName(), new System.Func<object, object>(GetBackgroundTaskManagerOpenCommand), null, typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<string>));
        return BoundProperty196;
    }

    /// <summary>
    /// Reads DeleteTaskCommand, typed IRelayCommand&lt;string&gt;.
    /// </summary>
    private static object GetBackgroundTaskManagerDeleteTaskCommand(object a)
    {
        return ((Peltebex.ProofMate.Services.BackgroundTaskManager) a).DeleteTaskCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo BackgroundTaskManagerDeleteTaskCommandInfo()
    {
        if ((object)BoundProperty197 != null)
        {
            return BoundProperty197;
        }
        
        BoundProperty197 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetDeleteTaskCommandName(), new System.Func<object, object>(GetBackgroundTaskManagerDeleteTaskCommand), null, typeof(CommunityToolkit.Mvvm.Input.IRelayCommand<string>));
        return BoundProperty197;
    }

    /// <summary>
    /// Reads CheckedParagraphCount from ParagraphInitDialogViewModel, boxed as an int.
    /// </summary>
    private static object GetParagraphInitCheckedParagraphCount(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ParagraphInitDialogViewModel) a).CheckedParagraphCount;
    }

    /// <summary>
    /// Unboxes to int: a boxed 7 stores 7, and null throws NullReferenceException.
    /// </summary>
    private static void SetParagraphInitCheckedParagraphCount(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ParagraphInitDialogViewModel) a).CheckedParagraphCount = (int) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ParagraphInitCheckedParagraphCountInfo()
    {
        if ((object)BoundProperty198 != null)
        {
            return BoundProperty198;
        }
        
        BoundProperty198 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry74(), new System.Func<object, object>(GetParagraphInitCheckedParagraphCount), new System.Action<object, object>(SetParagraphInitCheckedParagraphCount), typeof(int));
        return BoundProperty198;
    }

    /// <summary>
    /// Reads ParagraphCount, the other int count on the same dialog model.
    /// </summary>
    private static object GetParagraphInitParagraphCount(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ParagraphInitDialogViewModel) a).ParagraphCount;
    }

    private static void SetParagraphInitParagraphCount(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ParagraphInitDialogViewModel) a).ParagraphCount = (int) b;
    }

    /// <summary>
    /// The name comes from GetEntry73. The checked-count descriptor above uses GetEntry74.
    /// </summary>
    public static Avalonia.Data.Core.IPropertyInfo ParagraphInitParagraphCountInfo()
    {
        if ((object)BoundProperty199 != null)
        {
            return BoundProperty199;
        }
        
        BoundProperty199 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry73(), new System.Func<object, object>(GetParagraphInitParagraphCount), new System.Action<object, object>(SetParagraphInitParagraphCount), typeof(int));
        return BoundProperty199;
    }

    /// <summary>
    /// Reads ConfirmCommand from the dialog model.
    /// </summary>
    private static object GetParagraphInitConfirmCommand(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ParagraphInitDialogViewModel) a).ConfirmCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo ParagraphInitConfirmCommandInfo()
    {
        if ((object)BoundProperty200 != null)
        {
            return BoundProperty200;
        }
        
        // Read-only and typed as the non-generic IRelayCommand.
        BoundProperty200 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetConfirmCommandName(), new System.Func<object, object>(GetParagraphInitConfirmCommand), null, typeof(CommunityToolkit.Mvvm.Input.IRelayCommand));
        return BoundProperty200;
    }

    /// <summary>
    /// Reads Title from ProgressBarViewModel.
    /// </summary>
    private static object GetProgressBarTitle(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).Title;
    }

    private static void SetProgressBarTitle(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).Title = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarTitleInfo()
    {
        if ((object)BoundProperty201 != null)
        {
            return BoundProperty201;
        }
        
        BoundProperty201 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry26(), new System.Func<object, object>(GetProgressBarTitle), new System.Action<object, object>(SetProgressBarTitle), typeof(string));
        return BoundProperty201;
    }

    /// <summary>
    /// Returns CurrentValue boxed as an int.
    /// </summary>
    private static object GetProgressBarCurrentValue(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).CurrentValue;
    }

    /// <summary>
    /// Unboxes to int. A boxed double 3.0 throws InvalidCastException instead of being truncated.
    /// </summary>
    private static void SetProgressBarCurrentValue(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).CurrentValue = (int) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarCurrentValueInfo()
    {
        if ((object)BoundProperty202 != null)
        {
            return BoundProperty202;
        }
        
        BoundProperty202 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry75(), new System.Func<object, object>(GetProgressBarCurrentValue), new System.Action<object, object>(SetProgressBarCurrentValue), typeof(int));
        return BoundProperty202;
    }

    /// <summary>
    /// Returns MaxValue, boxed as an int.
    /// </summary>
    private static object GetProgressBarMaxValue(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).MaxValue;
    }

    private static void SetProgressBarMaxValue(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).MaxValue = (int) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarMaxValueInfo()
    {
        if ((object)BoundProperty203 != null)
        {
            return BoundProperty203;
        }
        
        BoundProperty203 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry76(), new System.Func<object, object>(GetProgressBarMaxValue), new System.Action<object, object>(SetProgressBarMaxValue), typeof(int));
        return BoundProperty203;
    }

    /// <summary>
    /// Reads the ProgressText string.
    /// </summary>
    private static object GetProgressBarProgressText(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).ProgressText;
    }

    private static void SetProgressBarProgressText(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).ProgressText = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarProgressTextInfo()
    {
        if ((object)BoundProperty204 != null)
        {
            return BoundProperty204;
        }
        
        BoundProperty204 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry77(), new System.Func<object, object>(GetProgressBarProgressText), new System.Action<object, object>(SetProgressBarProgressText), typeof(string));
        return BoundProperty204;
    }

    /// <summary>
    /// Returns ShowCancelButton boxed as a bool.
    /// </summary>
    private static object GetProgressBarShowCancelButton(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).ShowCancelButton;
    }

    /// <summary>
    /// Unboxes to bool; a null b throws NullReferenceException.
    /// </summary>
    private static void SetProgressBarShowCancelButton(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).ShowCancelButton = (bool) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarShowCancelButtonInfo()
    {
        if ((object)BoundProperty205 != null)
        {
            return BoundProperty205;
        }
        
        BoundProperty205 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry78(), new System.Func<object, object>(GetProgressBarShowCancelButton), new System.Action<object, object>(SetProgressBarShowCancelButton), typeof(bool));
        return BoundProperty205;
    }

    /// <summary>
    /// Reads CancelTaskCommand from ProgressBarViewModel.
    /// </summary>
    private static object GetProgressBarCancelTaskCommand(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.ProgressBarViewModel) a).CancelTaskCommand;
    }

    public static Avalonia.Data.Core.IPropertyInfo ProgressBarCancelTaskCommandInfo()
    {
        if ((object)BoundProperty206 != null)
        {
            return BoundProperty206;
        }
        
        // Typed as the non-generic IAsyncRelayCommand, so the command runs asynchronously and
        // takes no typed parameter.
        BoundProperty206 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetCancelTaskCommandName(), new System.Func<object, object>(GetProgressBarCancelTaskCommand), null, typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
        return BoundProperty206;
    }

    /// <summary>
    /// Reads BackgroundBrush from the ToastWindowView itself, not from a view model.
    /// </summary>
    private static object GetToastWindowViewBackgroundBrush(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.Views.ToastWindowView) a).BackgroundBrush;
    }

    /// <summary>
    /// The cast is to the IBrush interface, so any implementation is accepted, and null is stored
    /// as is.
    /// </summary>
    private static void SetToastWindowViewBackgroundBrush(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.Views.ToastWindowView) a).BackgroundBrush = (Avalonia.Media.IBrush) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ToastWindowViewBackgroundBrushInfo()
    {
        if ((object)BoundProperty207 != null)
        {
            return BoundProperty207;
        }
        
        // Declared as Avalonia.Media.IBrush, the interface type, rather than a concrete brush
        // class.
        BoundProperty207 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetBackgroundBrushName(), new System.Func<object, object>(GetToastWindowViewBackgroundBrush), new System.Action<object, object>(SetToastWindowViewBackgroundBrush), typeof(Avalonia.Media.IBrush));
        return BoundProperty207;
    }

    /// <summary>
    /// Reads the toast message string from ToastWindowView.
    /// </summary>
    private static object GetToastWindowViewMessage(object a)
    {
        return ((Peltebex.ProofMate.Features.Dialogs.Views.ToastWindowView) a).Message;
    }

    private static void SetToastWindowViewMessage(object a, object b)
    {
        ((Peltebex.ProofMate.Features.Dialogs.Views.ToastWindowView) a).Message = (string) b;
    }

    public static Avalonia.Data.Core.IPropertyInfo ToastWindowViewMessageInfo()
    {
        if ((object)BoundProperty208 != null)
        {
            return BoundProperty208;
        }
        
        BoundProperty208 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry69(), new System.Func<object, object>(GetToastWindowViewMessage), new System.Action<object, object>(SetToastWindowViewMessage), typeof(string));
        return BoundProperty208;
    }

    /// <summary>
    /// Reads WindowTitle from EditHistoryWindowViewModel.
    /// </summary>
    private static object GetEditHistoryWindowTitle(object a)
    {
        return ((Peltebex.ProofMate.Features.EditHistory.EditHistoryWindowViewModel) a).WindowTitle;
    }

    public static Avalonia.Data.Core.IPropertyInfo EditHistoryWindowTitleInfo()
    {
        if ((object)BoundProperty209 != null)
        {
            return BoundProperty209;
        }
        
        // Read-only, with a null setter and a declared type of string.
        BoundProperty209 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetWindowTitleName(), new System.Func<object, object>(GetEditHistoryWindowTitle), null, typeof(string));
        return BoundProperty209;
    }

    /// <summary>
    /// Reads FileName from EditHistoryWindowViewModel.
    /// </summary>
    private static object GetEditHistoryFileName(object a)
    {
        return ((Peltebex.ProofMate.Features.EditHistory.EditHistoryWindowViewModel) a).FileName;
    }

    public static Avalonia.Data.Core.IPropertyInfo EditHistoryFileNameInfo()
    {
        if ((object)BoundProperty210 != null)
        {
            return BoundProperty210;
        }
        
        // Read-only and named from GetEntry45.
        BoundProperty210 = new Avalonia.Data.Core.ClrPropertyInfo(EditHistoryStrings.TextTable.GetEntry45(), new System.Func<object, object>(GetEditHistoryFileName), null, typeof(string));
        return BoundProperty210;
    }

    /// <summary>
    /// Reads SummaryText from EditHistoryWindowViewModel.
    /// </summary>
    private static object GetEditHistorySummaryText(object a)
    {
        return ((Peltebex.ProofMate.Features.EditHistory.EditHistoryWindowViewModel) a).SummaryText;
    }

    /// <summary>
    /// Writes SummaryText. A null b is stored as null, and a non-string throws
    /// InvalidCastException.
    /// </summary>
    private static void SetEditHistorySummaryText(object a, object b)
    {
        ((Peltebex.ProofMate.Features.EditHistory.EditHistoryWindowViewModel) a).SummaryText = (string) b;
    }
}
