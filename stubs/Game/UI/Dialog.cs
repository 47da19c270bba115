// Stand-in for the NodeCanvas dialogue trees the game carries, and the game's dialogue UI (written from the plug-in's calls; not their code).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using NodeCanvas.DialogueTrees;
using PerfectRandom.Sulfur.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NodeCanvas.Framework
{
    /// <summary>
    /// A small tree walker. StartDialogue enters the start node, and statements and choices go out
    /// through static events that DialogController handles. The walk advances only when the line's
    /// Continue or the choice's SelectOption is called back, while action nodes run at once and
    /// follow their first link. Unlike NodeCanvas, the request events are declared on
    /// DialogueTreeController rather than DialogueTree.
    /// </summary>
    public class Connection { public Node targetNode; }

    public abstract class Node
    {
        public List<Connection> outConnections = new List<Connection>();
        public Node ConnectTo(Node to)
        {
            outConnections.Add(new Connection { targetNode = to });
            return to;
        }
    }

    public abstract class ActionTask { public virtual void Execute() { } }

    public class ActionList : ActionTask
    {
        public List<ActionTask> actions = new List<ActionTask>();
        public override void Execute() { foreach (var a in actions) a?.Execute(); }
    }
}

namespace NodeCanvas.Tasks.Actions
{
    public class ExecuteFunction_Multiplatform : NodeCanvas.Framework.ActionTask
    {
        public MethodInfo targetMethod;
        public object target;
        public object[] args;
        public override void Execute() => targetMethod?.Invoke(targetMethod.IsStatic ? null : target, args);
    }
}

namespace NodeCanvas.DialogueTrees
{
    using NodeCanvas.Framework;

    public interface IDialogueActor { }
    public class DialogueActor : MonoBehaviour, IDialogueActor { }
    public interface IStatement { string text { get; } }
    public class Statement : IStatement { public string text { get; set; } }

    public abstract class DTNode : Node { }
    public class StatementNode : DTNode { public Statement statement; }
    public class MultipleChoiceNode : DTNode { public List<Statement> choices = new List<Statement>(); }
    public class ActionNode : DTNode { public ActionTask action; }
    public class FinishNode : DTNode { }

    public class SubtitlesRequestInfo
    {
        public IDialogueActor actor;
        public IStatement statement;
        public Action Continue;
    }

    public class MultipleChoiceRequestInfo
    {
        public IDialogueActor actor;
        public Dictionary<IStatement, int> options = new Dictionary<IStatement, int>();
        public Node parentNode;
        public Action<int> SelectOption;
    }

    // Runs a tree: statements and choices go out as requests, actions run, a finish or a dead end stops it.
    public class DialogueTreeController : MonoBehaviour
    {
        public static event Action<SubtitlesRequestInfo> OnSubtitlesRequest;
        public static event Action<MultipleChoiceRequestInfo> OnMultipleChoiceRequest;
        public DTNode startNode;
        public IDialogueActor actor;
        public bool isRunning;

        public void StartDialogue()
        {
            isRunning = true;
            Enter(startNode);
        }

        void Enter(Node n)
        {
            if (!isRunning) return;
            if (n == null || n is FinishNode) { isRunning = false; return; }
            if (n is StatementNode s)
                OnSubtitlesRequest?.Invoke(new SubtitlesRequestInfo { actor = actor, statement = s.statement, Continue = () => Next(n) });
            else if (n is MultipleChoiceNode m)
            {
                var info = new MultipleChoiceRequestInfo { actor = actor, parentNode = n };
                for (int i = 0; i < m.choices.Count; i++) info.options[m.choices[i]] = i;
                info.SelectOption = i => Enter(i >= 0 && i < n.outConnections.Count ? n.outConnections[i].targetNode : null);
                OnMultipleChoiceRequest?.Invoke(info);
            }
            else
            {
                (n as ActionNode)?.action?.Execute();
                Next(n);
            }
        }

        void Next(Node n) => Enter(n.outConnections.Count > 0 ? n.outConnections[0].targetNode : null);
    }
}

namespace PerfectRandom.Sulfur.Core
{
    // The game's dialogue box: the line spoken, and one button per choice.
    public class DialogController : MonoBehaviour
    {
        public IDialogueActor CurrentSpeakable;
        public bool InChoices;
        public Dictionary<Button, int> cachedButtons = new Dictionary<Button, int>();
        public TMP_Text subtitleText;
        public RectTransform choicesRoot;
        Action next;

        void OnEnable()
        {
            DialogueTreeController.OnSubtitlesRequest += OnSubtitlesRequest;
            DialogueTreeController.OnMultipleChoiceRequest += OnMultipleChoiceRequest;
        }

        void OnDisable()
        {
            DialogueTreeController.OnSubtitlesRequest -= OnSubtitlesRequest;
            DialogueTreeController.OnMultipleChoiceRequest -= OnMultipleChoiceRequest;
        }

        void EnsureUi()
        {
            if (choicesRoot != null) return;
            var canvas = GameUiStandIn.NewCanvas("DialogCanvas", 50);
            subtitleText = GameUiStandIn.Text("Subtitle", canvas.transform, "", 30f);
            GameUiStandIn.Place(subtitleText.rectTransform, new Vector2(960f, 220f), new Vector2(1200f, 80f));
            choicesRoot = GameUiStandIn.Rect("Choices", canvas.transform);
            GameUiStandIn.Place(choicesRoot, new Vector2(960f, 420f), new Vector2(600f, 300f));
        }

        public void OnSubtitlesRequest(SubtitlesRequestInfo info)
        {
            EnsureUi();
            CurrentSpeakable = info.actor;
            subtitleText.text = info.statement != null ? info.statement.text : "";
            next = info.Continue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMultipleChoiceRequest(MultipleChoiceRequestInfo info)
        {
            EnsureUi();
            CurrentSpeakable = info.actor;
            InChoices = true;
            cachedButtons.Clear();
            foreach (var kv in info.options)
            {
                int index = kv.Value;
                var b = GameUiStandIn.NewButton("Choice " + index, choicesRoot, kv.Key.text);
                GameUiStandIn.Place((RectTransform)b.transform, new Vector2(300f, 260f - 60f * cachedButtons.Count), new Vector2(560f, 50f));
                b.onClick.AddListener(() => Finalize(info, index));
                cachedButtons[b] = index;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Finalize(MultipleChoiceRequestInfo info, int index)
        {
            if (!InChoices) return;
            InChoices = false;
            foreach (var b in cachedButtons.Keys) Destroy(b.gameObject);
            cachedButtons.Clear();
            info.SelectOption?.Invoke(index);
        }

        // Submit on a spoken line: the next node.
        public void AcceptDialogOption()
        {
            var n = next;
            next = null;
            n?.Invoke();
        }
    }
}
