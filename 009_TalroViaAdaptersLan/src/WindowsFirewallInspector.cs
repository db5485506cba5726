/*
 * Reads the Windows Firewall policy through late-bound COM and returns its local modify state plus
 * a list of per-rule facts, or null when the policy object cannot be created or read. Read creates
 * the policy object, then ReadModifyState and ReadRules query it by property name through
 * GetProperty. ReadRules walks the Rules collection's _NewEnum enumerator and turns each rule into
 * facts through ReadRule. Text and Number turn missing or oddly typed property values into an
 * empty string or zero. The policy, the rules collection and each rule are passed to Release in
 * finally blocks, so they are freed even when a read throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// Read-only firewall-TRUTH adapter: INetFwPolicy2 via LATE
/// BINDING (GetTypeFromProgID/CreateInstance + IDispatch) over the HNetCfg.FwPolicy2
/// ProgID. No COM interop library is referenced - the late-bound dispatcher is a stable OS ABI.
/// Returns null (caller falls to observed) when the COM surface is unavailable. Windows-only:
/// the method self-gates via OperatingSystem.IsWindows().
/// </summary>
public sealed class WindowsFirewallInspector : IFirewallInspector
{
    // LocalPolicyModifyState: NET_FW_MODIFY_STATE_OK=0, GP_OVERRIDE=1, INBOUND_BLOCKED=2.
    private const string PolicyProgId = "HNetCfg.FwPolicy2";
    private const int ModifyStateOk = 0;
    private const int ModifyStateGroupPolicyOverride = 1;
    private const int ModifyStateInboundBlocked = 2;

    public FirewallInspection? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        object? policy = null;
        try
        {
            // With throwOnError false, a ProgID that is not registered comes back as null instead
            // of throwing.
            var type = Type.GetTypeFromProgID(PolicyProgId, throwOnError: false);
            if (type is null)
            {
                return null;
            }

            policy = Activator.CreateInstance(type);
            if (policy is null)
            {
                return null;
            }

            var modifyState = ReadModifyState(policy);
            var rules = ReadRules(policy);
            // If the rule list could not be read, the modify state is dropped too, so callers get
            // both parts or nothing.
            return rules is null ? null : new FirewallInspection(modifyState, rules);
        }
        catch (COMException)
        {
            return null;
        }
        catch (MissingMemberException)
        {
            return null;
        }
        catch (TargetInvocationException)
        {
            return null;
        }
        catch (InvalidCastException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            // This runs on every return path, including the catch returns. A policy that was never
            // created stays null, and Release ignores null.
            Release(policy);
        }
    }

    private static FirewallPolicyModifyState ReadModifyState(object policy)
    {
        var value = GetProperty(policy, "LocalPolicyModifyState");
        if (value is null)
        {
            return FirewallPolicyModifyState.Unknown;
        }

        // For example, a raw value of 1 becomes GroupPolicyOverride, and any value outside 0 to 2
        // becomes Unknown.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) switch
        {
            ModifyStateOk => FirewallPolicyModifyState.Allowed,
            ModifyStateGroupPolicyOverride => FirewallPolicyModifyState.GroupPolicyOverride,
            ModifyStateInboundBlocked => FirewallPolicyModifyState.InboundBlocked,
            _ => FirewallPolicyModifyState.Unknown
        };
    }

    private static List<FirewallRuleFacts>? ReadRules(object policy)
    {
        var rules = new List<FirewallRuleFacts>();
        object? collection = null;
        try
        {
            collection = GetProperty(policy, "Rules");
            if (collection is null)
            {
                return null;
            }

            // If _NewEnum does not yield an IEnumerator, the whole rule read returns null instead
            // of an empty list.
            if (GetProperty(collection, "_NewEnum") is not System.Collections.IEnumerator enumerator)
            {
                return null;
            }

            while (enumerator.MoveNext())
            {
                var rule = enumerator.Current;
                if (rule is null)
                {
                    continue;
                }

                try
                {
                    // A COM failure, raw or wrapped, skips only this rule. Any other exception
                    // type leaves the loop, still releasing the rule and the collection.
                    rules.Add(ReadRule(rule));
                }
                catch (TargetInvocationException ex) when (ex.InnerException is COMException)
                {
                    // Late-bound reads wrap the COM error; the rule is skipped the same way.
                }
                catch (COMException)
                {
                    // A torn rule (e.g. RemoteAddresses not applicable to the protocol) skips
                    // alone - never aborts the whole read.
                }
                finally
                {
                    Release(rule);
                }
            }
        }
        finally
        {
            Release(collection);
        }

        return rules;
    }

    private static FirewallRuleFacts ReadRule(object rule)
    {
        var name = Text(GetProperty(rule, "Name"));
        var application = Text(GetProperty(rule, "ApplicationName"));
        // Only 2 counts as Outbound. Any other value, including an unreadable one coerced to 0, is
        // treated as Inbound.
        var direction = Number(GetProperty(rule, "Direction")) == 2
            ? FirewallRuleDirection.Outbound
            : FirewallRuleDirection.Inbound;
        // Only 1 counts as Allow, so a missing Action reads as Block.
        var action = Number(GetProperty(rule, "Action")) == 1
            ? FirewallRuleAction.Allow
            : FirewallRuleAction.Block;
        var protocol = Number(GetProperty(rule, "Protocol"));
        var localPorts = Text(GetProperty(rule, "LocalPorts"));
        var remoteAddresses = Text(GetProperty(rule, "RemoteAddresses"));
        var profiles = Number(GetProperty(rule, "Profiles"));
        // Enabled is true only for a boxed true. Null or a non-bool value counts as disabled.
        var enabled = GetProperty(rule, "Enabled") is bool b && b;

        // The profile number is cast straight to the flags enum, so bits the enum does not name
        // pass through unchanged.
        return new FirewallRuleFacts(name, application, direction, action, protocol, localPorts,
            remoteAddresses, (FirewallProfiles)profiles, enabled);
    }

    private static object? GetProperty(object target, string name)
    {
        // Exceptions from the dispatch call are not caught here. The caller decides whether they
        // skip one rule or end the whole read.
        return target.GetType().InvokeMember(name, BindingFlags.GetProperty, binder: null, target, args: null,
            CultureInfo.InvariantCulture);
    }

    private static string Text(object? value) => value as string ?? string.Empty;

    private static int Number(object? value)
    {
        try
        {
            // Values that cannot be converted become 0, for example a number too large for int or
            // a non-numeric string.
            return value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch (OverflowException)
        {
            return 0;
        }
        catch (InvalidCastException)
        {
            return 0;
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    private static void Release(object? comObject)
    {
        // The IsComObject check keeps plain values away from FinalReleaseComObject, which rejects
        // non-COM objects. After release, the object must not be used again.
        if (OperatingSystem.IsWindows() && comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }
}
