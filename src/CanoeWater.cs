/*
 * Lets a ship carrying this component find water where the stock sampler reports none, and keeps
 * the hull floating in that water. A Harmony transpiler sends the water-level lookups in
 * Ship.CustomFixedUpdate through Sample, which uses Surface and Depth to take a level from a probe
 * just below the global sea height. Each component caches its Rigidbody, Ship and ZNetView in
 * Awake. FixedUpdate damps drift while stopped and lifts a sunken hull back to the surface. Update
 * plays a paddle sound at a fixed rhythm.
 */
namespace Solrenia.AlriRio;

using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

internal sealed class CanoeWater : MonoBehaviour
{
  /// <summary>
  /// Levels at or below this value are treated as no water found.
  /// </summary>
  internal const float MissingWater = -900f;
  private Rigidbody body = null!;
  private Ship ship = null!;
  private ZNetView view = null!;
  private float nextStroke;

  internal static void Apply(Harmony harmony)
  {
    harmony.Patch(
      AccessTools.Method(typeof(Ship), "CustomFixedUpdate"),
      transpiler: new(typeof(CanoeWater), nameof(SampleAtWaterline)));
  }

  /// <summary>
  /// Swaps each GetWaterLevel call for Sample. The point and volume reference are already on the
  /// stack, so only the ship (argument 0) has to be pushed before the new call. The copied
  /// instruction keeps the original's labels, so jumps to it still land correctly.
  /// </summary>
  private static IEnumerable<CodeInstruction> SampleAtWaterline(IEnumerable<CodeInstruction> instructions)
  {
    MethodInfo stock = AccessTools.Method(typeof(Floating), nameof(Floating.GetWaterLevel));
    foreach (CodeInstruction instruction in instructions)
    {
      if (!instruction.Calls(stock))
      {
        yield return instruction;
        continue;
      }

      CodeInstruction ship = new(instruction)
      {
        opcode = OpCodes.Ldarg_0,
        operand = null,
      };
      yield return ship;
      yield return CodeInstruction.Call(typeof(CanoeWater), nameof(Sample));
    }
  }

  internal static float Surface(Vector3 point)
  {
    float sampled = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
    if (sampled > MissingWater || ZoneSystem.instance == null)
    {
      return sampled;
    }

    // Second probe, placed 0.45 below the global water height, used when the first probe finds
    // nothing.
    point.y = ZoneSystem.instance.m_waterLevel - 0.45f;
    return Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
  }

  internal static bool Depth(Vector3 point, out float surface, out float depth)
  {
    surface = Surface(point);
    depth = 0f;
    if (surface <= MissingWater || ZoneSystem.instance == null)
    {
      return false;
    }

    point.y = surface;
    if (!ZoneSystem.instance.GetGroundHeight(point, out float ground))
    {
      return false;
    }

    depth = surface - ground;
    return true;
  }

  /// <summary>
  /// Falls back only when the stock lookup finds no water and the ship is a canoe.
  /// </summary>
  private static float Sample(Vector3 point, ref WaterVolume lastVolume, Ship ship)
  {
    float stock = Floating.GetWaterLevel(point, ref lastVolume);
    if (stock > MissingWater || !ship.TryGetComponent(out CanoeWater _))
    {
      return stock;
    }

    Vector3 hull = ship.transform.position;
    // The hull needs at least 0.12 of water under it and must be no more than 2 above that
    // surface. For example, a surface at 30 over ground at 29.9 gives a depth of 0.1, so the stock
    // value is kept.
    if (!Depth(hull, out float shallowSurface, out float shallowDepth) ||
        shallowDepth < 0.12f ||
        hull.y > shallowSurface + 2f)
    {
      return stock;
    }

    // Uses the local surface where the sample point has more than 0.08 of water, and the hull's
    // surface everywhere else.
    return Depth(point, out float localSurface, out float localDepth) && localDepth > 0.08f ? localSurface : shallowSurface;
  }

  private void Awake()
  {
    body = GetComponent<Rigidbody>();
    ship = GetComponent<Ship>();
    view = GetComponent<ZNetView>();
  }

  private void FixedUpdate()
  {
    // Only the owner moves the body, so clients do not fight over its position.
    if (view == null || !view.IsValid() || !view.IsOwner() || ZoneSystem.instance == null)
    {
      return;
    }

    Vector3 point = body.position;
    if (ship.GetSpeedSetting() == Ship.Speed.Stop && ship.m_shipControlls.HaveValidUser())
    {
      Vector3 drifted = body.linearVelocity;
      Vector3 planar = Vector3.ProjectOnPlane(drifted, Vector3.up);
      // Horizontal speed falls by 0.9 per second toward zero, and vertical speed is left alone.
      body.linearVelocity = Vector3.MoveTowards(planar, Vector3.zero, 0.9f * Time.fixedDeltaTime) + Vector3.up * drifted.y;
    }

    // The check against the global water height runs first and skips the ground query for hulls
    // that are not sunk.
    if (point.y > ZoneSystem.instance.m_waterLevel - 1.65f || !Depth(point, out float surface, out float depth))
    {
      return;
    }

    // With a surface at 30 and a depth of 1, a body at 28 lies below 28.35, so it is raised to
    // 30.08.
    if (depth < 0.6f || point.y > surface - 1.65f)
    {
      return;
    }

    point.y = surface + 0.08f;
    body.position = point;
    body.linearVelocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
  }

  private void Update()
  {
    // There is no owner check, so every client plays its own strokes.
    if (view == null || !view.IsValid() || Time.time < nextStroke || !ship.m_shipControlls.HaveValidUser() ||
        ship.GetSpeedSetting() is not (Ship.Speed.Slow or Ship.Speed.Back))
    {
      return;
    }

    nextStroke = Time.time + 0.92f;
    NativeAudio.Cue("fx_WaterImpact_Big", ship.m_rudderObject.transform.position, 0.14f);
  }
}
