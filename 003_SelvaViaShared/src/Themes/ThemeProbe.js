// The trusted inspector: selects each theme on the probe document the way the Control UI does
// (data-theme and data-theme-mode on the root element) and reads the calculated values of the
// Control UI's custom properties through one sample element.
globalThis.selvaviaThemeProbe = (() => {
  const colors = {
    Canvas: "--bg", Content: "--bg-content", Surface: "--bg-surface", Card: "--card",
    Popover: "--popover", Hover: "--bg-hover", Text: "--text", TextStrong: "--text-strong",
    Muted: "--muted", Border: "--border", BorderStrong: "--border-strong", Accent: "--accent",
    AccentHover: "--accent-hover", AccentForeground: "--accent-foreground", Primary: "--primary",
    PrimaryForeground: "--primary-foreground", Ring: "--ring", Destructive: "--destructive",
    Danger: "--danger", Ok: "--ok", Warn: "--warn", Info: "--info",
    ComposerSurface: "--composer-surface", InlineCode: "--inline-code", Elevated: "--bg-elevated",
    Panel: "--panel", AccentSubtle: "--accent-subtle",
  };
  const radii = { RadiusSm: "--radius-sm", RadiusMd: "--radius-md", Radius: "--radius" };
  const fonts = { Body: "--font-body", Chat: "--font-chat", Mono: "--font-mono" };
  const root = document.documentElement;

  // Mixing into sRGB makes the browser report any CSS color as exact color(srgb r g b / a) channels.
  function toHex(css) {
    const srgb = /^color\(srgb (\S+) (\S+) (\S+)(?: \/ (\S+))?\)$/.exec(css);
    return srgb && "#" + [srgb[1], srgb[2], srgb[3], srgb[4] ?? 1]
      .map((c) => Math.round(Math.min(Math.max(Number(c), 0), 1) * 255).toString(16).padStart(2, "0")).join("");
  }

  function select(id, mode) {
    if (id === null) root.removeAttribute("data-theme");
    else root.setAttribute("data-theme", id);
    root.setAttribute("data-theme-mode", mode);
    root.style.colorScheme = mode;
  }

  // One plane of the selected theme; a custom property the sheets leave unset or that does not
  // calculate to its kind of value is a failure.
  function read(sample, label, failures) {
    const palette = {};
    const calculate = (field, name, property, css, accept) => {
      sample.style[property] = css;
      const value = getComputedStyle(sample).getPropertyValue(name).trim() === ""
        ? null : accept(getComputedStyle(sample)[property]);
      if (value === null) failures.push(label + name);
      else palette[field] = value;
    };
    for (const [field, name] of Object.entries(colors))
      calculate(field, name, "backgroundColor", "color-mix(in srgb, var(" + name + ") 100%, transparent)", toHex);
    for (const [field, name] of Object.entries(radii))
      calculate(field, name, "borderTopLeftRadius", "var(" + name + ")", (px) => /px$/.test(px) ? parseFloat(px) : null);
    for (const [field, name] of Object.entries(fonts))
      calculate(field, name, "fontFamily", "var(" + name + ")", (family) => family);
    return palette;
  }

  function resolve(themeIds) {
    const result = Object.create(null);
    const failures = [];
    const sample = document.body.appendChild(document.createElement("div"));
    sample.style.transition = sample.style.animation = "none";
    const modes = ["light", "dark"];
    // The page's own, unthemed planes: the corner scale is a theme's --radius against the
    // unthemed one, and a theme other than the default claw that the sheets do not select
    // reads exactly as the page does.
    const unthemed = {};
    for (const mode of modes) {
      select(null, mode);
      unthemed[mode] = { ...read(sample, "", []), CornerScale: 1 };
    }
    for (const id of themeIds) {
      const theme = {};
      try {
        for (const mode of modes) {
          select(id, mode);
          theme[mode] = read(sample, id + "/" + mode + "/", failures);
          theme[mode].CornerScale = theme[mode].Radius / unthemed[mode].Radius;
        }
        if (id !== "claw" && JSON.stringify(theme) === JSON.stringify(unthemed)) failures.push(id + "/unstyled");
      } catch (error) {
        failures.push(id + "/" + String(error));
      }
      result[id] = theme;
    }
    sample.remove();
    return { result, failures };
  }

  return { resolve };
})();
