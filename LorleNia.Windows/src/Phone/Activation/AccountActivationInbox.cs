/*
 * Buffers activations until a single sink attaches, then hands later ones straight to it. While no
 * sink exists, or while Attach is still replaying, Post queues the item: it drops the oldest entry
 * beyond Capacity, and drops a Show outright when anything is already queued. Attach drains the
 * queue in batches outside the lock until it is empty, then clears the attaching flag so Post
 * delivers directly. Close discards everything and makes later posts return false.
 */
using System;
using System.Collections.Generic;
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// A single-owner activation queue. Activation is a latest-wins signal, so capacity is never a security bound; duplicate Show
/// coalesces instead of growing without bound.
/// </summary>
public sealed class AccountActivationInbox
{
    public const int Capacity = 8;
    private readonly object gate = new object();
    private readonly Queue<AccountActivation> pending = new Queue<AccountActivation>();
    private System.Action<AccountActivation> sink;
    private bool attaching;
    private bool closed;

    public bool Post(AccountActivation activation)
    {
        if (activation is null)
            return false;

        System.Action<AccountActivation> target;
        lock (gate)
        {
            if (closed)
                return false;
            // During replay, new posts join the queue instead of going direct, so activations
            // queued earlier are delivered before newer ones.
            if (sink is null || attaching)
            {
                if (activation.Kind == AccountActivationKind.Show && pending.Count > 0)
                    return true;
                if (pending.Count >= Capacity)
                    pending.Dequeue();
                pending.Enqueue(activation);
                return true;
            }
            // The sink is invoked after the lock is released, so it never runs while holding gate.
            target = sink;
        }

        Deliver(target, activation);
        return true;
    }

    public void Attach(System.Action<AccountActivation> target)
    {
        System.ArgumentNullException.ThrowIfNull(target);
        lock (gate)
        {
            if (closed)
                return;
            if (sink is not null)
                throw new System.InvalidOperationException("An activation sink is already attached.");
            sink = target;
            attaching = true;
        }

        while (true)
        {
            AccountActivation[] batch;
            lock (gate)
            {
                // The loop ends only when a check under the lock finds nothing left, so posts that
                // arrive during a batch are delivered in a later pass.
                if (pending.Count == 0 || closed)
                {
                    pending.Clear();
                    attaching = false;
                    break;
                }
                batch = pending.ToArray();
                pending.Clear();
            }

            foreach (AccountActivation item in batch)
                Deliver(target, item);
        }
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            sink = null;
            pending.Clear();
        }
    }

    public int PendingCount
    {
        get
        {
            lock (gate)
                return pending.Count;
        }
    }

    private static void Deliver(System.Action<AccountActivation> target, AccountActivation activation)
    {
        try
        {
            target(activation);
        }
        catch (Exception)
        {
            // A throwing sink must not abort replay of earlier activations or break the pipe loop.
        }
    }
}
