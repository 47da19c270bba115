using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands;

internal sealed partial class HandRig : MonoBehaviour
{
  /// <summary>Hides for now every watched mesh that is posed away from the hand: outside the palm, and outside the chain reach or near the eyes.</summary>
  private void HideForNow(Holdable held, Vector3 wrist)
  {
    // All reaches are scaled by the target-to-human hand length ratio, so they follow the hand's
    // size. At a = 1.5, a 0.1 m reach becomes 0.15 m.
    float a = TargetLength / HumanHand;
    float palm = PalmReach * a, reach = ChainReach * a;
    Vector3 eyes = HeadRig.HeadWorldPosition;
    List<string> shown = null;
    foreach (Watch w in watched)
    {
      var r = w.R;
      if (r == null)
        continue;
      // Finished, home, wrist, kept or unposed meshes are never hidden for now, and any earlier
      // hiding ends.
      if (w.Done || w.Home || w.OnWrist || KeptNames.Contains(w.Key) || !Posed(w, out Bounds bounds))
      {
        EndForNow(w);
        continue;
      }
      float dist = Mathf.Sqrt(bounds.SqrDistance(wrist)), eyeDist = Mathf.Sqrt(bounds.SqrDistance(eyes));
      // In the palm, or within the chain reach and clear of the eyes: left drawn.
      if (dist <= palm || (dist <= reach && eyeDist >= NearEyes))
      {
        EndForNow(w);
        continue;
      }
      w.ForNow = true;
      if (!r.forceRenderingOff)
        r.forceRenderingOff = true;
      // Each mesh is logged only once, however often it is hidden.
      if (!w.Logged)
      {
        w.Logged = true;
        (shown ??= new List<string>()).Add($"{r.name} {dist:0.00} m from the hand, {eyeDist:0.00} m from the eyes");
      }
    }
    if (shown != null)
      Plugin.Log.LogInfo($"[hands] {held.name}: hidden for now, never judged: {string.Join("; ", shown)}.");
  }

  /// <summary>A mesh no longer hidden for now: drawn again, and its settling time restarted.</summary>
  private static void EndForNow(Watch w)
  {
    if (!w.ForNow)
      return;
    w.ForNow = false;
    // Restarting Since makes Judge wait three frames before using this mesh's bounds again.
    w.Since = Time.frameCount;
    if (w.R != null)
      w.R.forceRenderingOff = false;
  }

  /// <summary>
  /// Judges every watched mesh against the hand that holds the item. In the palm, meshes within <see cref="PalmReach"/> seed the hand and neighbours within <see cref="ChainReach"/> touching them (grown by 6 cm) join it; a mesh kept away long enough is hidden as a stray, one that stays with the hand is kept.
  /// </summary>
  private void Judge(Holdable held, Vector3 wrist, bool inPalm, bool calm, int frame)
  {
    float a = TargetLength / HumanHand;
    foreach (Watch w in watched)
    {
      w.Seed = w.InHand = w.Ok = false;
      Renderer r = w.R;
      if (r == null)
        continue;
      if (!r.enabled || !r.gameObject.activeInHierarchy || Hidden.Contains(r))
      {
        w.Since = frame;
        continue;
      }
      // A mesh is skipped for three frames after it is enabled or stops being hidden for now.
      // Until then its bounds are not used.
      if (!calm || frame - w.Since < 3)
        continue;
      // A mesh hidden for now has rendering forced off, so its bounds come from Posed instead of
      // the renderer.
      if (w.ForNow)
        w.Ok = Posed(w, out w.B);
      else
      {
        w.B = r.bounds;
        // Bounds with a half-size vector longer than 1 m are not judged.
        w.Ok = w.B.extents.sqrMagnitude <= 1;
      }
    }
    // When not calm, every Ok flag stays false and nothing is counted or decided this call.
    if (!calm)
      return;
    bool any = false;
    if (inPalm)
    {
      float reach = PalmReach * a, chain = ChainReach * a, small = LinkSize * a;
      foreach (Watch w in watched)
      {
        if (w.Ok && w.B.SqrDistance(wrist) <= reach * reach)
        {
          w.Seed = w.InHand = true;
          // Seeds whose bounds diagonal is under 1 cm join the hand but do not count as finding
          // it.
          if (w.B.size.sqrMagnitude >= 1E-04f)
            any = true;
        }
      }
      // Growing set from the seeds: a member is brought in through its bounds, grown by 6 cm, touching a seed or a small member.
      bool grew = any;
      // Each pass can add members, so the loop repeats until a pass adds none. It ends because
      // members are only ever added and the watched list is finite. Only seeds and members no
      // larger than .25 a can pull in others, so a large mesh that joins does not chain the set
      // further.
      while (grew)
      {
        grew = false;
        foreach (Watch w in watched)
        {
          if (!w.Ok || w.InHand || w.B.SqrDistance(wrist) > chain * chain)
            continue;
          Bounds grown = w.B;
          grown.Expand(.06f * a);
          foreach (Watch member in watched)
          {
            if (!member.InHand)
              continue;
            if (!member.Seed && member.B.size.magnitude > small)
              continue;
            if (grown.Intersects(member.B))
            {
              w.InHand = grew = true;
              break;
            }
          }
        }
      }
      if (!any)
      {
        // The palm must stay empty for 90 calm calls in a row, with no hand found yet during this
        // hold, before remembered strays are released. A found hand resets the count below.
        if (++emptyRun >= ReleaseFrames && !handFound && remembered.Count > 0)
          Release(held);
        return;
      }
      emptyRun = 0;
      handFound = true;
    }
    Vector3 eyes = HeadRig.HeadWorldPosition;
    var weapon = held as Weapon;
    Vector3 aim = weapon != null ? VisibleForward(weapon) : held.transform.forward;
    List<string> kept = null;
    bool changed = false;
    foreach (Watch w in watched)
    {
      if (w.Done || w.R == null)
        continue;
      if (!w.Ok)
      {
        // A mesh that cannot be judged for 90 calls is given up without being kept or hidden.
        if (++w.Seen >= 90)
        {
          w.Done = true;
          EndForNow(w);
        }
        continue;
      }
      if (w.InHand)
      {
        w.Home = true;
        EndForNow(w);
      }
      Renderer r = w.R;
      float dist = Mathf.Sqrt(w.B.SqrDistance(wrist));
      float eyeDist = Mathf.Sqrt(w.B.SqrDistance(eyes));
      Vector3 hand = wrist;
      Vector3 pointing = aim;
      float handDist = dist;
      // Dual pistols out of the palm: each mesh is judged against the nearer of the two gripping hands.
      if (dualPistols && !inPalm && itemLeft?.Wrist != null && itemRight?.Wrist != null && held is StarAndWitness pair)
      {
        float leftDist = Mathf.Sqrt(w.B.SqrDistance(itemLeft.Wrist.position));
        float rightDist = Mathf.Sqrt(w.B.SqrDistance(itemRight.Wrist.position));
        if (leftDist < rightDist)
        {
          handDist = leftDist;
          hand = itemLeft.Wrist.position;
          pointing = DualAimFrame(pair, WeaponSide.Left) * Vector3.forward;
        }
        else
        {
          handDist = rightDist;
          hand = itemRight.Wrist.position;
          pointing = DualAimFrame(pair, WeaponSide.Right) * Vector3.forward;
        }
      }
      // Wrist meshes are never away. In the palm, away means outside the grown set and not already
      // kept. Out of the palm, it means beyond the stray reach, near the eyes, and behind the hand
      // along its aim.
      bool away = !w.OnWrist && (inPalm
          ? !w.InHand && !KeptNames.Contains(w.Key)
          : handDist > StrayReach * a && eyeDist < NearEyes && Vector3.Dot(w.B.center - hand, pointing) < 0f);
      // Hits counts consecutive away frames and drops to zero on any frame that is not away. A
      // stray therefore needs 10 straight frames in the palm, or 30 out of it.
      w.Hits = away ? w.Hits + 1 : 0;
      if (away)
        w.Away++;
      w.Seen++;
      if (w.Hits >= (inPalm ? StrayFrames : 30))
      {
        w.Done = true;
        EndForNow(w);
        strays.Add(r);
        if (inPalm)
          changed |= StrayNames.Add(w.Key);
        Plugin.Log.LogInfo($"[hands] {held.name}: {r.name} hidden, {(inPalm ? "not in the hand" : "in front of the eyes")}: drawn {dist:0.00} m "
            + $"from the hand that holds the item, {eyeDist:0.00} m from the eyes ({r.GetType().Name} at {DevCommands.PathOf(r.transform)}).");
      }
      else if (w.Seen >= KeepFrames && w.Hits == 0 && w.Away * 10 <= w.Seen)
      {
        w.Done = true;
        EndForNow(w);
        if (inPalm)
        {
          changed |= KeptNames.Add(w.Key);
          changed |= StrayNames.Remove(w.Key);
        }
        (kept ??= new List<string>()).Add($"{r.name} {dist:0.00} m");
      }
    }
    if (kept != null)
      Plugin.Log.LogInfo($"[hands] {held.name}: kept with the hand (distance from its wrist): {string.Join(", ", kept)}.");
    if (changed)
      SaveStrays();
    // Watching ends once every mesh is done or destroyed.
    if (watched.TrueForAll(new Predicate<Watch>((Watch m) => m.Done || m.R == null)))
      StopWatching();
  }

  /// <summary>The palm stayed empty at rest: every remembered stray is watched again, hidden for now.</summary>
  private void Release(Holdable held)
  {
    Plugin.Log.LogInfo($"[hands] {held.name}: the palm stays empty at rest, judged again: {string.Join(", ", remembered.ConvertAll(new Converter<Renderer, string>((Renderer r) => r != null ? r.name : "?")))}.");
    foreach (Renderer r in remembered)
    {
      if (r == null)
        continue;
      strays.Remove(r);
      Hidden.Remove(r);
      string key = StrayKey(held, r);
      StrayNames.Remove(key);
      // The stored name is removed so the mesh is judged afresh instead of hidden from memory.
      StartWatch(r, key).ForNow = true;
      r.forceRenderingOff = true;
    }
    remembered.Clear();
    emptyRun = 0;
    SaveStrays();
  }

  private void StopWatching()
  {
    foreach (Watch w in watched)
    {
      EndForNow(w);
      // The explicit null check catches a destroyed renderer before its saved off-screen setting
      // is restored.
      if (w.R is SkinnedMeshRenderer skinned && skinned != null)
        skinned.updateWhenOffscreen = w.Offscreen;
    }
    watched.Clear();
  }

  /// <summary>The wrist of the glove that holds the item: the own hand for a blade, otherwise the item glove that grips.</summary>
  private Transform HoldingWrist()
  {
    // A blade uses the own main hand, and everything else uses the item glove. A free-hand item
    // always uses the left item glove.
    Glove glove = blade != null
        ? (own == null ? null : VRConfig.LeftHanded ? own.Left : own.Right)
        : freeHandItem || gripLeft ? itemLeft : itemRight;
    if (glove == null || !glove.Complete)
      return null;
    return glove.Wrist;
  }

  private void ScaleRoot(Transform root, bool mirror)
  {
    // The scale is only assigned when it differs.
    var scale = new Vector3(mirror ? -itemScale : itemScale, itemScale, itemScale);
    if (root.localScale != scale)
      root.localScale = scale;
  }

  /// <summary>Turns the item's aim frame onto the controller's aim and brings the gripping glove's wrist onto the hand target.</summary>
  private bool PlaceItem(Transform root, Holdable held, bool lh)
  {
    // A negative x scale mirrors the item when the gripping glove is on the other side from the
    // controller hand. Blades are never mirrored.
    bool mirror = blade == null && gripLeft != lh;
    ScaleRoot(root, mirror);
    Glove glove = gripLeft ? itemLeft : itemRight;
    if (!Controller(lh, out Vector3 pos, out Quaternion rot))
      return false;
    Quaternion hand = rot * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f);
    Quaternion aim = held is Weapon ? GunRecoil.Lift(CharmPull.Pull(TwoHand.Steer(hand, pos), pos)) : hand;
    HandAim = hand;
    // Angle in degrees between where the hand points and where the item aims after recoil and
    // pull.
    AimOffHand = Vector3.Angle(hand * Vector3.forward, aim * Vector3.forward);
    // The rotation must come before the move: turning the root shifts the wrist, so the offset is
    // taken from the wrist's new position.
    Quaternion turn = aim * Quaternion.Inverse(AimFrame(held));
    root.rotation = turn * root.rotation;
    if (glove.Complete && HandTarget(lh, TargetLength, out Vector3 target, out _, out _))
      root.position += target - glove.Wrist.position;
    else
      root.position += pos - held.transform.position;
    return true;
  }

  /// <summary>Dual pistols: the right pistol follows the right controller, the left pistol's bones are carried onto the left controller.</summary>
  private bool PlaceDual(Transform root, Holdable held)
  {
    ScaleRoot(root, false);
    var pair = (StarAndWitness)held;
    if (!Controller(false, out Vector3 rightPos, out Quaternion rightRot))
      return false;
    Quaternion rightHand = rightRot * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f);
    // Unlike PlaceItem, dual aims are not steered by TwoHand.
    Quaternion rightAim = GunRecoil.Lift(CharmPull.Pull(rightHand, rightPos));
    if (pair.barrelRight != null)
    {
      Quaternion rightFrame = DualAimFrame(pair, WeaponSide.Right);
      root.rotation = rightAim * Quaternion.Inverse(rightFrame) * root.rotation;
    }
    if (itemRight.Complete && HandTarget(false, TargetLength, out Vector3 rightTarget, out _, out _))
      root.position += rightTarget - itemRight.Wrist.position;
    else
      root.position += rightPos - (pair.barrelRight != null ? pair.barrelRight.position : held.transform.position);
    bool hasLeft = Controller(true, out Vector3 leftPos, out Quaternion leftRot);
    // Without a tracked left controller, the left aim copies the right one.
    Quaternion leftHand = hasLeft ? leftRot * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f) : rightHand;
    Quaternion leftAim = hasLeft ? GunRecoil.LiftLeft(CharmPull.Pull(leftHand, leftPos)) : rightAim;
    // The left bones are moved as one rigid piece. Each is turned about the left wrist and carried
    // so that the wrist lands on the left target. This runs after the root is placed, because
    // moving the root moves the bones.
    if (hasLeft && pair.barrelLeft != null && itemLeft.Complete && leftBones.Count > 0)
    {
      Quaternion leftFrame = DualAimFrame(pair, WeaponSide.Left);
      Quaternion turn = leftAim * Quaternion.Inverse(leftFrame);
      Vector3 from = itemLeft.Wrist.position;
      Vector3 to = HandTarget(true, TargetLength, out Vector3 leftTarget, out _, out _) ? leftTarget : leftPos;
      for (int i = 0; i < leftBones.Count; i++)
      {
        Transform bone = leftBones[i];
        if (bone == null)
          continue;
        bone.SetPositionAndRotation(to + turn * (bone.position - from), turn * bone.rotation);
      }
    }
    bool leftAims = DualSide == WeaponSide.Left & hasLeft;
    HandAim = leftAims ? leftHand : rightHand;
    AimOffHand = Vector3.Angle(HandAim * Vector3.forward, (leftAims ? leftAim : rightAim) * Vector3.forward);
    return true;
  }

  /// <summary>Turns the gripping glove's own frame onto the hand target's; without a complete glove the item is placed by its aim frame.</summary>
  private bool PlaceInPalm(Transform root, Holdable held, bool lh)
  {
    Glove glove = gripLeft ? itemLeft : itemRight;
    if (glove == null || !glove.Complete)
      return PlaceItem(root, held, lh);
    ScaleRoot(root, gripLeft != lh);
    if (!HandTarget(lh, TargetLength, out Vector3 target, out Vector3 up, out Vector3 forward))
      return false;
    if (!glove.Frame(lh, out Vector3 gloveUp, out _, out Vector3 gloveForward, out _))
      return false;
    Quaternion turn = Quaternion.LookRotation(forward, up) * Quaternion.Inverse(Quaternion.LookRotation(gloveForward, gloveUp));
    root.rotation = turn * root.rotation;
    root.position += target - glove.Wrist.position;
    return true;
  }

  /// <summary>Parents the blade to the own hand's wrist and lays it along the hand's frame.</summary>
  private void PlaceBlade(bool lh)
  {
    Glove glove = lh ? own.Left : own.Right;
    if (!glove.Frame(lh, out Vector3 up, out Vector3 side, out Vector3 forward, out float span))
      return;
    if (blade.parent != glove.Wrist)
      blade.SetParent(glove.Wrist, true);
    // Grip is set from the hand span. With a span of 0.2 m it sits 10 cm along up and 3.2 cm back
    // from the wrist.
    Vector3 grip = glove.Wrist.position + up * (.5f * span) - forward * (.16f * span);
    Vector3 edge = (side * .85f + up * .5f).normalized;
    Quaternion rotation = Quaternion.LookRotation(forward, edge);
    float length = Mathf.Abs(blade.lossyScale.y);
    // The blade is slid back along its edge by 8% of its world y scale.
    blade.SetPositionAndRotation(grip - edge * (.08f * length), rotation);
  }

  /// <summary>Lays the blade back where it was lifted from, or destroys it when that place is gone.</summary>
  private void GiveBladeBack()
  {
    if (blade == null)
      return;
    if (bladeHome != null)
    {
      // The saved local transform overwrites whatever SetParent left.
      blade.SetParent(bladeHome, false);
      blade.localPosition = bladeHomePos;
      blade.localRotation = bladeHomeRot;
      blade.localScale = bladeHomeScale;
    }
    else
      Destroy(blade.gameObject);
    blade = null;
    bladeHome = null;
  }

  /// <summary>Floats the amulet in front of the head, turning toward the head's yaw slowly once it falls more than 25 degrees behind.</summary>
  private void PlaceFloatingAmulet(Player p)
  {
    Transform root = p.weaponsRoot;
    ScaleRoot(root, false);
    float headYaw = HeadRig.HeadWorldRotation.eulerAngles.y;
    float delta = Mathf.DeltaAngle(amuletYaw, headYaw);
    // A 25-degree dead zone. Past it, the excess closes at 4 times its size per second, capped at
    // the whole excess in one frame. At 45 degrees behind and 90 fps, the amulet turns about 0.9
    // degrees that frame.
    if (Mathf.Abs(delta) > 25f)
      amuletYaw += (delta - Mathf.Sign(delta) * 25f) * Mathf.Min(1f, Time.unscaledDeltaTime * 4f);
    Quaternion yaw = Quaternion.Euler(0f, amuletYaw, 0f);
    Matrix4x4 toWorld = root.localToWorldMatrix;
    Vector3 forward = toWorld.MultiplyVector(root.InverseTransformDirection(cached.transform.forward)).normalized;
    Vector3 up = toWorld.MultiplyVector(root.InverseTransformDirection(cached.transform.up)).normalized;
    Quaternion turn = Quaternion.LookRotation(yaw * Vector3.forward, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(forward, up));
    root.rotation = turn * root.rotation;
    Vector3 pivot = amuletPivot != null ? amuletPivot.position : cached.transform.position;
    // The pivot lands 14 cm below the head and FrontReach ahead along the amulet's yaw.
    root.position += HeadRig.HeadWorldPosition + yaw * new Vector3(0f, -.14f, FrontReach) - pivot;
  }

  /// <summary>Puts the free-handed curio's glove onto the other controller's hand target.</summary>
  private bool PlaceFreeHandItem(Transform root, bool lh)
  {
    ScaleRoot(root, lh);
    if (!HandTarget(!lh, TargetLength, out Vector3 target, out Vector3 up, out Vector3 forward))
      return false;
    if (!itemLeft.Frame(!lh, out Vector3 gloveUp, out _, out Vector3 gloveForward, out _))
      return false;
    Quaternion turn = Quaternion.LookRotation(forward, up) * Quaternion.Inverse(Quaternion.LookRotation(gloveForward, gloveUp));
    root.rotation = turn * root.rotation;
    root.position += target - itemLeft.Wrist.position;
    return true;
  }

  internal static bool ControllerPose(bool left, out Vector3 pos, out Quaternion rot) => Controller(left, out pos, out rot);

  /// <summary>The controller's world pose; stands in a fake one when <see cref="FakeHands"/> is on and the controller is not tracked.</summary>
  private static bool Controller(bool left, out Vector3 pos, out Quaternion rot)
  {
    SteamVRInput.HandPose pose = left ? SteamVRInput.LeftHand : SteamVRInput.RightHand;
    // A tracked pose always wins over a fake one.
    if (pose.Valid)
    {
      HeadRig.TrackingToWorld(pose.Position, pose.Rotation, out pos, out rot);
      return true;
    }
    if (FakeHands)
    {
      FakePose(left, true, out pos, out rot);
      return true;
    }
    pos = Vector3.zero;
    rot = Quaternion.identity;
    return false;
  }

  /// <summary>A controller pose made up relative to the head from the console's fake settings.</summary>
  private static void FakePose(bool left, bool tremor, out Vector3 pos, out Quaternion rot)
  {
    // Later overrides win over earlier ones. The main hand's world aim and weapon move apply after
    // the show and side poses.
    Quaternion yaw = Quaternion.Euler(0f, HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
    pos = HeadRig.HeadWorldPosition + yaw * (new Vector3(left ? -.2f : .2f, -.3f, .35f) + (left ? Vector3.zero : FakeRightOffset));
    rot = yaw * Quaternion.Euler(-VRConfig.GripPitch.Value, 0f, 0f);
    if (!left)
      rot = yaw * Quaternion.Euler(-FakeAim.y, FakeAim.x, 0f) * Quaternion.Euler(-VRConfig.GripPitch.Value, 0f, 0f);
    if (left && FakeLeftPos.HasValue)
    {
      pos = HeadRig.HeadWorldPosition + yaw * FakeLeftPos.Value;
      rot = yaw * Quaternion.Euler(FakeLeftEuler);
    }
    if (left && FakeShow)
    {
      pos = HeadRig.HeadWorldPosition + yaw * new Vector3(-.02f, .02f, .5f);
      Vector3 toHead = (HeadRig.HeadWorldPosition - pos).normalized;
      Vector3 up = Vector3.ProjectOnPlane(yaw * new Vector3(.6f, 1f, 0f), toHead).normalized;
      Vector3 gripUp = Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f) * Vector3.forward;
      rot = Quaternion.LookRotation(toHead, up) * Quaternion.Inverse(Quaternion.LookRotation(Vector3.left, gripUp));
    }
    if (!left && FakeGunSide)
    {
      pos = HeadRig.HeadWorldPosition + yaw * new Vector3(.12f, -.2f, .32f);
      rot = yaw * Quaternion.Euler(-VRConfig.GripPitch.Value, -90f, 0f);
    }
    if (left == VRConfig.LeftHanded && FakeAimWorld.HasValue && FakeAimWorld.Value.sqrMagnitude > 1E-06f)
      rot = Quaternion.LookRotation(FakeAimWorld.Value, Vector3.up) * Quaternion.Euler(-VRConfig.GripPitch.Value, 0f, 0f);
    if (left == VRConfig.LeftHanded)
    {
      pos += yaw * FakeWeaponMove;
      rot = yaw * Quaternion.Euler(FakeWeaponFlick, 0f, 0f) * Quaternion.Inverse(yaw) * rot;
    }
    else if (FakeSupportLocal.HasValue)
    {
      // Reached only when the other hand is the main hand, so the inner call never recurses again.
      // Its tremor is off so that the shake is applied once, below.
      FakePose(!left, false, out Vector3 mainPos, out Quaternion mainRot);
      pos = mainPos + mainRot * FakeSupportLocal.Value;
      rot = mainRot;
    }
    if (tremor && TwoHand.FakeTremor > 0f)
      Tremor(left, yaw, ref pos, ref rot);
  }

  /// <summary>Perlin-noise shake on a fake pose; the main hand also shakes in rotation.</summary>
  private static void Tremor(bool left, Quaternion yaw, ref Vector3 pos, ref Quaternion rot)
  {
    float amount = TwoHand.FakeTremor;
    float t = Time.unscaledTime * 8f;
    // Different seeds keep the two hands from shaking in step.
    float seed = left ? 17.3f : 3.1f;
    float x = (Mathf.PerlinNoise(t, seed) - .5f) * 2f;
    float y = (Mathf.PerlinNoise(seed, t) - .5f) * 2f;
    float z = (Mathf.PerlinNoise(t + 5.7f, seed + 2.3f) - .5f) * 2f;
    // Each axis moves up to about 1.5 mm per unit of tremor. Only the main hand also turns, by up
    // to about that many degrees.
    pos += yaw * new Vector3(x, y, z) * (.0015f * amount);
    if (left == VRConfig.LeftHanded)
      rot *= Quaternion.Euler(y * amount, x * amount, z * amount * .5f);
  }

  private string Info()
  {
    string hands = own == null ? "no own hands" : $"own hands {own.Length:0.000} m";
    if (cached == null)
      return "nothing held; " + hands;
    string grip = dualPistols ? "dual pistols, left + right gloves" : freeHandItem ? "free hand" : gripLeft ? "left glove, mirrored" : "right glove";
    return $"held {cached.name} ({grip}, scale {itemScale:0.00}), "
        + $"gun fwd {cached.transform.forward:F2}, head {HeadRig.HeadWorldPosition:F2}; {hands}"
        + $"; {watched.FindAll(new Predicate<Watch>((Watch w) => !w.Done)).Count} mesh(es) still watched, hidden away from the hand: {(strays.Count > 0 ? StrayList() : "none")}"
        + ", hidden for now: " + string.Join(", ", watched.FindAll(new Predicate<Watch>((Watch w) => w.ForNow)).ConvertAll(new Converter<Watch, string>((Watch w) => w.R != null ? w.R.name : "?")));
  }

  internal static bool IsGunType(WeaponSO definition)
  {
    return definition != null
        && !definition.IsMelee
        && !definition.IsThrowable
        && definition.slotType != SlotType.Utility
        && definition.weaponType != WeaponTypes.None
        && definition.weaponType != WeaponTypes.Melee
        && definition.weaponType != WeaponTypes.Special;
  }

  internal static bool IsGun(Holdable h)
  {
    if (!(h is Weapon weapon) || h is ThrowableWeapon)
      return false;
    if (h.name.IndexOf("HoldableAmulet", StringComparison.OrdinalIgnoreCase) >= 0)
      return false;
    try
    {
      // Any exception while reading the definition counts as not a gun.
      return !weapon.IsThrowable && IsGunType(weapon.weaponDefinition);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>Whether the item is gripped by the left glove: counts the item's meshes rooted under each glove's wrist.</summary>
  internal static bool GripsLeft(Holdable held, Glove left, Glove right, bool gun, out int onL, out int onR, out bool meshesLeft)
  {
    bool hasLeft = left != null && left.Complete;
    bool hasRight = right != null && right.Complete;
    onL = onR = 0;
    Renderer[] renderers = held.GetComponentsInChildren<Renderer>(true);
    for (int i = 0; i < renderers.Length; i++)
    {
      Renderer r = renderers[i];
      // Meshes named Hand or Arm are the gloves themselves and are not counted.
      if (r.name.StartsWith("Hand") || r.name.StartsWith("Arm"))
        continue;
      if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
        continue;
      // Skinned meshes are placed by their root bone, since their transform may not sit under the
      // wrist.
      Transform mesh = r is SkinnedMeshRenderer skinned && skinned.rootBone != null ? skinned.rootBone : r.transform;
      if (hasLeft && mesh.IsChildOf(left.Wrist))
        onL++;
      else if (hasRight && mesh.IsChildOf(right.Wrist))
        onR++;
    }
    meshesLeft = hasLeft & hasRight && onL > onR;
    if (!hasLeft)
      return false;
    if (!hasRight)
      return true;
    // With both gloves complete, guns always grip right, and other items grip left only by a
    // strict majority, so ties go right. meshesLeft reports the majority even for guns.
    return !gun && onL > onR;
  }
}
