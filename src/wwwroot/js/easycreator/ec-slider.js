/* QUALARA EasyCreator: story and picture sliders (.ec-slider). data-interval = seconds between slides, 0 = no autoplay. */
(function () {
    "use strict";

    function init(slider) {
        if (slider.getAttribute("data-ec-ready")) return;
        slider.setAttribute("data-ec-ready", "1");

        var track = slider.querySelector(".ec-slider-track");
        if (!track) return;
        var slides = Array.prototype.slice.call(track.children);
        if (slides.length === 0) return;

        var vertical = slider.classList.contains("ec-slider--vert");
        var stacked = slider.classList.contains("ec-slider--fade") || slider.classList.contains("ec-slider--pixel");
        var dotsBox = slider.querySelector(".ec-slider-dots");
        var dots = [];
        var index = 0;

        if (dotsBox && slides.length > 1) {
            slides.forEach(function (_, i) {
                var b = document.createElement("button");
                b.type = "button";
                b.setAttribute("aria-label", String(i + 1));
                b.addEventListener("click", function () { go(i); restart(); });
                dotsBox.appendChild(b);
                dots.push(b);
            });
        }

        function go(i) {
            index = (i + slides.length) % slides.length;
            if (stacked) {
                track.style.transform = "";
            } else {
                track.style.transform = vertical
                    ? "translateY(" + (-100 * index) + "%)"
                    : "translateX(" + (-100 * index) + "%)";
            }
            slides.forEach(function (s, n) { s.classList.toggle("is-active", n === index); });
            dots.forEach(function (d, n) { d.classList.toggle("is-active", n === index); });
        }

        var prev = slider.querySelector(".ec-slider-prev");
        var next = slider.querySelector(".ec-slider-next");
        if (prev) prev.addEventListener("click", function () { go(index - 1); restart(); });
        if (next) next.addEventListener("click", function () { go(index + 1); restart(); });

        var seconds = parseFloat(slider.getAttribute("data-interval")) || 0;
        var timer = null;
        function restart() {
            if (timer) clearInterval(timer);
            if (seconds > 0 && slides.length > 1)
                timer = setInterval(function () { go(index + 1); }, seconds * 1000);
        }

        if (vertical && !stacked) {
            // A vertical track moves by the slider's height.
            var h = slider.clientHeight || slides[0].offsetHeight;
            if (h > 0) slides.forEach(function (s) { s.style.height = h + "px"; });
        }

        go(0);
        restart();
    }

    function initAll() {
        Array.prototype.forEach.call(document.querySelectorAll(".ec-slider"), init);
    }

    if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", initAll);
    else initAll();
})();
